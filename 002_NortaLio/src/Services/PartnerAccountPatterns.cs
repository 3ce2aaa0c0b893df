/*
 * Builds SQL predicates that test whether an account-number expression belongs to the customer or
 * supplier roles, using LIKE patterns stored in auditxml_parameterek_szamlaszamok, or fixed
 * prefixes when none are stored. Callers check HasConfiguredPatterns first and pass its answer to
 * BuildFilter.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace NortaLio.Services
{
    internal static class PartnerAccountPatterns
    {
        public const string Customer = "vevo";
        public const string Supplier = "szallito";

        /// <summary>
        /// Overwrites the caller's command text, and returns true only when at least one non-blank
        /// pattern exists for either role; a result that isn't a bool counts as false.
        /// </summary>
        public static bool HasConfiguredPatterns(DbCommand command)
        {
            command.CommandText = @"SELECT EXISTS (
    SELECT 1 FROM auditxml_parameterek_szamlaszamok
    WHERE tipus IN ('vevo', 'szallito')
      AND COALESCE(TRIM(szamlaszam), '') <> '')";
            object? result = command.ExecuteScalar();
            return result is bool hasPatterns && hasPatterns;
        }

        /// <summary>
        /// The expression is spliced into the SQL as given, and NULL is turned into an empty
        /// string. In the fallback, customer plus supplier yields three ORed prefix tests; when
        /// patterns are configured, stored values act directly as LIKE patterns, and any role other
        /// than Customer is treated as supplier.
        /// </summary>
        public static string BuildFilter(string expression, bool hasConfiguredPatterns, IReadOnlyList<string> roleTypes)
        {
            var normalizedExpression = $"COALESCE({expression}, '')";

            if (!hasConfiguredPatterns)
            {
                return "(" + string.Join(" OR ", GetFallbackPatterns(roleTypes)
                    .Select(pattern => $"{normalizedExpression} LIKE '{pattern}'")) + ")";
            }

            var roleList = string.Join(", ", roleTypes.Select(role => role == Customer ? "'vevo'" : "'szallito'"));
            return $@"EXISTS (
    SELECT 1 FROM auditxml_parameterek_szamlaszamok aps
    WHERE aps.tipus IN ({roleList})
      AND COALESCE(TRIM(aps.szamlaszam), '') <> ''
      AND {normalizedExpression} LIKE aps.szamlaszam)";
        }

        public static IEnumerable<string> GetFallbackPatterns(IReadOnlyList<string> roleTypes)
        {
            if (roleTypes.Contains(Customer))
            {
                yield return "31%";
            }

            if (roleTypes.Contains(Supplier))
            {
                yield return "44%";
                yield return "45%";
            }
        }
    }
}
