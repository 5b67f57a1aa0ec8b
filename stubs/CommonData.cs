// Stand-in for the outside common data types of the client and server, which can't be had here:
// plain XML-serializable records, and the policy set applying a server's update.
using System;
using System.Linq;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    public class SynchronisationVersion
    {
        public int? EEVersion { get; set; }
        public int? SettingsVersion { get; set; }
    }

    public class UserAccountInfo
    {
        public string[] Roles { get; set; }
    }

    public class BillingInfo
    {
    }

    /// <summary>
    /// What the server sends back from a sync; a null member has not changed since the sent version.
    /// </summary>
    public class SynchronisationUpdate
    {
        public byte[] EE { get; set; }
        public UserAccountInfo AccountInformation { get; set; }
        public BillingInfo BillingInfo { get; set; }
        public byte[] UserSettings { get; set; }
        public SynchronisationVersion Version { get; set; }
        public Policy[] Policies { get; set; }
    }
}

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    public class Policy
    {
        public string Id { get; set; }
        public bool IsActive { get; set; }
    }

    public class PolicyNote
    {
        public string Id { get; set; }
        public string Text { get; set; }
    }

    [XmlRoot("policies")]
    public class PolicySet
    {
        [XmlElement("policy")]
        public Policy[] Items { get; set; } = new Policy[0];

        public string[] GetActiveIds()
        {
            return Items.Where(p => p.IsActive).Select(p => p.Id).ToArray();
        }

        /// <summary>
        /// Takes the update's policies, when it has any; true when the active ids changed.
        /// </summary>
        public bool Update(SynchronisationUpdate update)
        {
            if (update.Policies == null)
                return false;
            var before = GetActiveIds();
            Items = update.Policies;
            return !before.SequenceEqual(GetActiveIds());
        }
    }
}

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
    public enum SortDirection
    {
        Ascending,
        Descending
    }

    [Flags]
    public enum MediaSearchFlags
    {
        None = 0,
        MatchAll = 1,
        CountOnly = 2
    }

    public abstract class SearchClause
    {
    }

    public class IntMatchClause : SearchClause
    {
        public IntMatchClause(string name, int value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public int Value { get; private set; }
    }

    public class LookupSearchClause : SearchClause
    {
    }

    public class Subexpression : SearchClause
    {
    }

    /// <summary>
    /// A record matches when it matches every clause.
    /// </summary>
    public class Expression
    {
        public Expression(params SearchClause[] clauses)
        {
            Clauses = clauses;
        }

        public SearchClause[] Clauses { get; private set; }
    }

    public class Query
    {
        public Query(Expression expression)
        {
            Expression = expression;
        }

        public Expression Expression { get; private set; }
    }

    public class SortField
    {
        public string Name { get; set; }
        public SortDirection Direction { get; set; }
    }

    public class MediaSearchResult
    {
        public int? TotalRecords { get; set; }
        public MediaInfo[] Data { get; set; }
    }

    public class MediaHistoryEntry
    {
        public DateTime Utc { get; set; }
        public string Action { get; set; }
    }

    public class MediaSearchHistoryResult
    {
        public int? TotalRecords { get; set; }
        public MediaHistoryEntry[] Data { get; set; }
    }
}
