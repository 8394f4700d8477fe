/*
 * Registers the Windows performance counter categories that SelraNia caches, SQL command pools and
 * API calls report into. Each run first removes any existing categories by name, including a plain
 * "SelraNia" one that is not recreated. It then builds three multi-instance categories from
 * scratch, so rerunning it resets their definitions. Each create method fills a
 * CounterCreationDataCollection and passes it to PerformanceCounterCategory.Create in one call,
 * since a category's counter set is fixed once it is created.
 */
using System;
using System.Diagnostics;

namespace SelraNia.Tools.PerfCounterCreator {
    public class PerfCounters {
        /// <summary>
        /// Category names are shared by deleteCategories and the create methods; renaming one
        /// leaves the old category installed, since deletion only looks for the current names.
        /// </summary>
        private const string CACHE_CATEGORY_NAME = "SelraNia Data Caches";
        private const string COMMAND_POOL_CATEGORY_NAME = "SelraNia Command Pools";
        private const string API_CATEGORY_NAME = "SelraNia API's";

        /// <summary>
        /// Each category is checked with Exists before Delete, so a first run on a clean machine
        /// does not fail on a missing category.
        /// </summary>
        private static void deleteCategories() {

            Console.WriteLine("Deleting previous counter data.");

            // Delete SelraNia category
            if (PerformanceCounterCategory.Exists("SelraNia"))
                PerformanceCounterCategory.Delete("SelraNia");

            // Delete cache category
            if (PerformanceCounterCategory.Exists(CACHE_CATEGORY_NAME))
                PerformanceCounterCategory.Delete(CACHE_CATEGORY_NAME);

            // Delete SQL Command Pool category
            if (PerformanceCounterCategory.Exists(COMMAND_POOL_CATEGORY_NAME))
                PerformanceCounterCategory.Delete(COMMAND_POOL_CATEGORY_NAME);

            // Delete API category
            if (PerformanceCounterCategory.Exists(API_CATEGORY_NAME))
                PerformanceCounterCategory.Delete(API_CATEGORY_NAME);
        }

        private static void createCacheCategory() {

            Console.WriteLine("Creating cache category.");

            // Order in this collection matters: every fraction counter must be followed directly
            // by its base counter.
            CounterCreationDataCollection counterCollection = new CounterCreationDataCollection();

            // Create cache hits/total requests counter
            CounterCreationData ccd = new CounterCreationData();
            // A RawFraction counter shows its raw value divided by the base counter added right
            // after it, times 100; with 30 hits against 40 requests it reads 75%.
            ccd.CounterType = PerformanceCounterType.RawFraction;
            ccd.CounterName = "Cache Hit Rate";
            ccd.CounterHelp = "Ratio between cache hits and total cache requests.";
            counterCollection.Add(ccd);
            ccd = new CounterCreationData();
            // Hit Rate Base holds the denominator; it has no help text and is not meant to be read
            // on its own.
            ccd.CounterType = PerformanceCounterType.RawBase;
            ccd.CounterName = "Hit Rate Base";
            counterCollection.Add(ccd);

            // Create cache misses/total requests counter
            ccd = new CounterCreationData();
            // Miss Rate gets its own base rather than sharing Hit Rate Base, because each fraction
            // pairs only with the counter directly after it.
            ccd.CounterType = PerformanceCounterType.RawFraction;
            ccd.CounterName = "Miss Rate";
            ccd.CounterHelp = "Ratio between cache misses and total cache requests.";
            counterCollection.Add(ccd);
            ccd = new CounterCreationData();
            ccd.CounterType = PerformanceCounterType.RawBase;
            ccd.CounterName = "Miss Rate Base";
            counterCollection.Add(ccd);

            // Create invalid requests/total requests ratio counter
            ccd = new CounterCreationData();
            ccd.CounterType = PerformanceCounterType.RawFraction;
            ccd.CounterName = "Invalid Rate";
            ccd.CounterHelp = "Ratio between requested items with invalid timestamps and total cache requests.";
            counterCollection.Add(ccd);
            ccd = new CounterCreationData();
            ccd.CounterType = PerformanceCounterType.RawBase;
            ccd.CounterName = "Invalid Rate Base";
            counterCollection.Add(ccd);

            // Create total items in cache counter
            ccd = new CounterCreationData();
            // NumberOfItems32 shows the last value set, not a rate, so it suits a current item
            // count; 32 bits caps it at 2,147,483,647.
            ccd.CounterType = PerformanceCounterType.NumberOfItems32;
            ccd.CounterName = "Total Items in Cache";
            ccd.CounterHelp = "Total number of items in the cache.";
            counterCollection.Add(ccd);

            // Create total requests counter
            ccd = new CounterCreationData();
            // Running totals use 64-bit counters so they can grow past the 32-bit limit.
            ccd.CounterType = PerformanceCounterType.NumberOfItems64;
            ccd.CounterName = "Total Requests";
            ccd.CounterHelp = "Total number of requests from the cache.";
            counterCollection.Add(ccd);

            // Create cache compact counter
            ccd = new CounterCreationData();
            ccd.CounterType = PerformanceCounterType.NumberOfItems64;
            ccd.CounterName = "Total Cache Compacts";
            ccd.CounterHelp = "Number of times the cache was compacted.";
            counterCollection.Add(ccd);

            // Create the counter collection
            PerformanceCounterCategory.Create(CACHE_CATEGORY_NAME, "Statistics for SelraNia caches", PerformanceCounterCategoryType.MultiInstance, counterCollection);
        }

        private static void createAPICategory() {

            Console.WriteLine("Creating API category.");

            CounterCreationDataCollection counterCollection = new CounterCreationDataCollection();

            // Create API Count - this is an average count counter for API calls - with avg. time taken in 10000s of secs
            CounterCreationData ccd = new CounterCreationData();
            // AverageCount64 reports the change in this counter divided by the change in its
            // AverageBase partner over a sample interval, giving average time per call; two calls
            // adding 250 and 350 units with the base raised by 2 read 300, or 0.03 seconds at
            // 1/10000 s per unit.
            ccd.CounterType = PerformanceCounterType.AverageCount64;
            ccd.CounterName = "API Calls";
            ccd.CounterHelp = "Time taken for each API call in 1/10000 secs.";
            counterCollection.Add(ccd);
            // The AverageBase must directly follow its AverageCount64 counter in the collection,
            // or the average has no denominator.
            ccd = new CounterCreationData();
            ccd.CounterType = PerformanceCounterType.AverageBase;
            ccd.CounterName = "API Calls Base";
            counterCollection.Add(ccd);

            // Create the counter collection
            PerformanceCounterCategory.Create(API_CATEGORY_NAME, "Statistics for SelraNia API Calls", PerformanceCounterCategoryType.MultiInstance, counterCollection);
        }

        private static void createCommandPoolCategory() {

            Console.WriteLine("Creating command pool category.");

            CounterCreationDataCollection counterCollection = new CounterCreationDataCollection();

            // Create total released commands counter
            CounterCreationData ccd = new CounterCreationData();
            // Released Commands and Active Commands are 32-bit gauges of current pool state, while
            // the totals below are 64-bit running counts.
            ccd.CounterType = PerformanceCounterType.NumberOfItems32;
            ccd.CounterName = "Released Commands";
            ccd.CounterHelp = "Number of released commands currently stored in the pool.";
            counterCollection.Add(ccd);

            // Create total command requests counter
            ccd = new CounterCreationData();
            ccd.CounterType = PerformanceCounterType.NumberOfItems64;
            // Reusing the name "Total Requests" from the cache category is allowed because counter
            // names only need to be unique within one category.
            ccd.CounterName = "Total Requests";
            ccd.CounterHelp = "Total number of commands requested from pool.";
            counterCollection.Add(ccd);

            // Create total commands garbage collected counter
            ccd = new CounterCreationData();
            ccd.CounterType = PerformanceCounterType.NumberOfItems64;
            ccd.CounterName = "Total GCed";
            ccd.CounterHelp = "Total number of commands garbage collected.";
            counterCollection.Add(ccd);

            // Create total commands reused counter
            ccd = new CounterCreationData();
            ccd.CounterType = PerformanceCounterType.NumberOfItems64;
            ccd.CounterName = "Total Reused";
            ccd.CounterHelp = "Total number of commands successfully reused from the pool.";
            counterCollection.Add(ccd);

            // Create active commands counter
            ccd = new CounterCreationData();
            ccd.CounterType = PerformanceCounterType.NumberOfItems32;
            ccd.CounterName = "Active Commands";
            ccd.CounterHelp = "Number of commands taken from the pool and not yet released.";
            counterCollection.Add(ccd);

            // Create reused/released ratio counter
            ccd = new CounterCreationData();
            // Like the cache fractions, this RawFraction must be followed directly by its RawBase
            // partner.
            ccd.CounterType = PerformanceCounterType.RawFraction;
            ccd.CounterName = "Reuse Rate";
            ccd.CounterHelp = "Ratio between the number of reused commands and the number of released commands";
            counterCollection.Add(ccd);
            ccd = new CounterCreationData();
            ccd.CounterType = PerformanceCounterType.RawBase;
            ccd.CounterName = "Reuse Rate Base";
            counterCollection.Add(ccd);

            // Create the counter collection
            PerformanceCounterCategory.Create(COMMAND_POOL_CATEGORY_NAME, "Statistics for SelraNia SQL command pools", PerformanceCounterCategoryType.MultiInstance, counterCollection);
        }

        /// <summary>
        /// Runs the same reset-and-create sequence as Main for callers in other code; like Main, it
        /// needs rights to change performance counter registration, usually administrator rights.
        /// </summary>
        public static void CreateAll() {
            deleteCategories();
            createCacheCategory();
            createAPICategory();
            createCommandPoolCategory();

            Console.WriteLine("Counters created successfully.");
        }

        // The main entry point for the application.
        [STAThread]
        private static void Main(string[] args) {

            // Deletion must run first because PerformanceCounterCategory.Create throws if a
            // category of that name already exists.
            deleteCategories();
            createCacheCategory();
            createAPICategory();
            createCommandPoolCategory();

            // This line is reached only if no create call threw; a failure ends the program with
            // the exception before this message prints.
            Console.WriteLine("Counters created successfully.");
        }

    }
}
