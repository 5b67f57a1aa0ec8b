/*
 * Orders MediaInfo records by a list of sort fields taken in turn. The first field under which two
 * records differ decides the order, and that field's direction sets whether the result is kept or
 * negated. A field name that matches none of the known keys contributes zero and is skipped. Two
 * records that are equal under every field compare as 0. When sorting ascending, missing dates and
 * null or empty strings come before present values.
 */
using System;
using System.Collections.Generic;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.EsiLibrary
{
    public class MediaInfoComparer : IComparer<MediaInfo>
    {
        /// <summary>
        /// Priority order: earlier entries outrank later ones.
        /// </summary>
        private readonly SortField[] _sortFields;

        public MediaInfoComparer(SortField[] sortFields)
        {
            _sortFields = sortFields;
        }

        public int Compare(MediaInfo m1, MediaInfo m2)
        {
            foreach(var sortField in _sortFields)
            {
                // This is reset for each field, so an unrecognised name leaves 0 and the loop
                // moves on to the next field.
                var result = 0;
                switch(sortField.Name)
                {
                    case "BurningUtc":
                        result = CompareDates(m1.Properties.BurningUtc, m2.Properties.BurningUtc);
                        break;
                    case "RegistrationUtc":
                        result = CompareDates(m1.RegistrationUtc, m2.RegistrationUtc);
                        break;
                    case "MediaLabel":
                        result = CompareStrings(m1.Contents.MediaLabel, m2.Contents.MediaLabel);
                        break;
                    case "Description":
                        result = CompareStrings(m1.Properties.Description, m2.Properties.Description);
                        break;
                    case "NotAfterUtc":
                        result = CompareDates(m1.Properties.NotAfterUtc, m2.Properties.NotAfterUtc);
                        break;
                    case "LastAccessUtc":
                        result = CompareDates(m1.LastAccessUtc, m2.LastAccessUtc);
                        break;
                }
                if (result != 0)
                {
                    // Example: if m1 has no label and m2 has one, the result is -1. Under
                    // Descending it becomes 1, so records without a label go last.
                    return sortField.Direction == SortDirection.Ascending ? result : -result;
                }
            }
            return 0;
        }

        private static int CompareDates(DateTime d1, DateTime d2)
        {
            return d1.CompareTo(d2);
        }

        /// <summary>
        /// A missing value counts as earlier than any present one, and two missing values tie.
        /// </summary>
        private static int CompareDates(DateTime? d1, DateTime? d2)
        {
            if (!d1.HasValue && !d2.HasValue)
            {
                return 0;
            }
            if (!d1.HasValue && d2.HasValue)
            {
                return -1;
            }
            if (d1.HasValue && !d2.HasValue)
            {
                return 1;
            }
            return d1.Value.CompareTo(d2.Value);
        }

        /// <summary>
        /// Null and empty count as the same missing value and sort first. Otherwise
        /// string.CompareTo gives a culture-sensitive comparison.
        /// </summary>
        private static int CompareStrings(string s1, string s2)
        {
            if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
            {
                return 0;
            }
            if (string.IsNullOrEmpty(s1) && !string.IsNullOrEmpty(s2))
            {
                return -1;
            }
            if (!string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
            {
                return 1;
            }
            return s1.CompareTo(s2);
        }
    }
}
