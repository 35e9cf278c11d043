/*
 * Holds one process-wide, mutable table of supported applications keyed by integer id. Callers can
 * look entries up by id or by case-insensitive page id, and can add or remove entries at runtime.
 * An entry may point to a premium counterpart through PremiumApplicationId, as entry 15 does to
 * 16, and the two share one page id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBDALIA.MetaTrader.ExpertAdvisors.Authentication
{
    public static class SupportedApplicationRegistry
    {
        /// <summary>
        /// Starts with four entries, and register and unregister calls change this single shared
        /// instance for every caller.
        /// </summary>
        public static Dictionary<int, SupportedApplication> SupportedApplications = new Dictionary<int, SupportedApplication>
        {
            { 14, new SupportedApplication { Id = 14, PageId = "featured_forex", Title = "Forex Featured Ideas", AssociatedUserType = DEFAULT_USER_TYPE } },
            { 15, new SupportedApplication { Id = 15, PageId = "economic_calendar", Title = "Economic Calendar", AssociatedUserType = DEFAULT_USER_TYPE, PremiumApplicationId = 16 } },
            { 16, new SupportedApplication { Id = 16, PageId = "economic_calendar", Title = "Economic Insight", AssociatedUserType = ECONOMIC_INSIGHT_USER_TYPE } }, //Note: This will replace the 15 (which is shown to regular users)        

            { 17, new SupportedApplication { Id = 17, PageId = "marketbuzz_ranking", Title = "OBDALIA Market Buzz", AssociatedUserType = DEFAULT_USER_TYPE } },
        };

        public const string DEFAULT_USER_TYPE = "RegularNoEI";
        public const string ECONOMIC_INSIGHT_USER_TYPE = "Regular";

        public static SupportedApplication GetById(int id)
        {
            SupportedApplication application;
            // An unknown id yields null rather than throwing, so callers must check the result.
            if (SupportedApplications.TryGetValue(id, out application))
                return application;

            return null;
        }

        public static SupportedApplication GetByPageId(string pageId)
        {
            // Scans every entry; if several share a page id, as 15 and 16 do, it returns whichever
            // the dictionary enumerates first, or null if none match.
            return SupportedApplications
                .Where(entry => entry.Value.PageId.Equals(pageId, StringComparison.InvariantCultureIgnoreCase))
                .Select(entry => entry.Value)
                .FirstOrDefault();
        }

        public static SupportedApplication RegisterApplication(int id, string pageId, string title, string userType, int? premiumAppId = null)
        {
            var application = new SupportedApplication
            {
                Id = id,
                PageId = pageId,
                Title = title,
                AssociatedUserType = userType,
                PremiumApplicationId = premiumAppId
            };

            // Add throws ArgumentException when the id is already registered and leaves the
            // existing entry in place.
            SupportedApplications.Add(application.Id, application);
            return application;
        }

        public static SupportedApplication UnregisterApplication(int id)
        {
            // Returns the removed entry, or null if the id was not present.
            var app = GetById(id);
            if (app != null)
                SupportedApplications.Remove(app.Id);

            return app;
        }

        public static SupportedApplication UnregisterApplication(string pageId)
        {
            // Removes only the first page-id match, so clearing economic_calendar takes two calls.
            var app = GetByPageId(pageId);
            if (app != null)
                SupportedApplications.Remove(app.Id);

            return app;
        }
    }
}
