/*
 * Decides whether a package's restriction list can be honoured by checking each restriction id
 * against a fixed list of three known ids, ignoring case, and tolerates unknown ids only when they
 * are flagged optional.
 */
using System;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.EsiLibrary
{
  internal static class PackageRestrictionValidator
  {
    private static readonly string[] SupportedRestrictions = new[]
    {
      "DependentFiles",
      "CanRemoveSecurity",
      "NoExtract"
    };

    public static bool Validate(Restriction[] packageRestriction)
    {
      foreach (var restriction in packageRestriction)
      {
        // The first mandatory unknown id fails the whole list, and an empty array passes.
        if (!IsSupported(restriction.Id) && !restriction.IsOptional)
          return false;
      }
      return true;
    }

    private static bool IsSupported(string restriction)
    {
      foreach (var s in SupportedRestrictions)
      {
        if (s.Equals(restriction, StringComparison.OrdinalIgnoreCase))
          return true;
      }
      return false;
    }
  }
}
