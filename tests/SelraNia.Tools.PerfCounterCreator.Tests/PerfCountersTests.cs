/*
 * Tests that the counter creator installs its performance counter categories, using the
 * process-wide category registry as shared state. ByNameOrderer runs the tests in ordinal name
 * order. The first test deletes the three categories, runs the program's entry point and checks
 * that each expected counter exists. The second plants leftover categories, calls
 * PerfCounters.CreateAll, and checks that the leftovers are gone and every counter has its
 * expected type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace SelraNia.Tools.PerfCounterCreator.Tests {
    // Mono refuses to delete a category once a PerformanceCounter has opened an instance of it in this
    // process, so the test that reads CounterType must run last: tests run in the order of their names.
    public class ByNameOrderer : ITestCaseOrderer {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase {
            // The ordinal comparison makes the order independent of culture.
            // "ProgramCreatesAllCounters" starts with P (0x50), which sorts before the R (0x52) of
            // "ReinstallOver…", so the test that opens PerformanceCounter instances runs second.
            return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }

    // One class: the categories are process-wide, so xunit runs these one after another.
    [TestCaseOrderer("SelraNia.Tools.PerfCounterCreator.Tests.ByNameOrderer", "SelraNia.Tools.PerfCounterCreator.Tests")]
    public class PerfCountersTests {
        /// <summary>
        /// The assertions look categories up by these exact strings, so they must match the names
        /// the program creates.
        /// </summary>
        private const string CACHE = "SelraNia Data Caches";
        private const string API = "SelraNia API's";
        private const string POOL = "SelraNia Command Pools";

        // The 18 counters main.cs creates, with their types.
        private static readonly Tuple<string, string, PerformanceCounterType>[] Expected = {
            Tuple.Create(CACHE, "Cache Hit Rate", PerformanceCounterType.RawFraction),
            Tuple.Create(CACHE, "Hit Rate Base", PerformanceCounterType.RawBase),
            Tuple.Create(CACHE, "Miss Rate", PerformanceCounterType.RawFraction),
            Tuple.Create(CACHE, "Miss Rate Base", PerformanceCounterType.RawBase),
            Tuple.Create(CACHE, "Invalid Rate", PerformanceCounterType.RawFraction),
            Tuple.Create(CACHE, "Invalid Rate Base", PerformanceCounterType.RawBase),
            Tuple.Create(CACHE, "Total Items in Cache", PerformanceCounterType.NumberOfItems32),
            Tuple.Create(CACHE, "Total Requests", PerformanceCounterType.NumberOfItems64),
            Tuple.Create(CACHE, "Total Cache Compacts", PerformanceCounterType.NumberOfItems64),
            Tuple.Create(API, "API Calls", PerformanceCounterType.AverageCount64),
            Tuple.Create(API, "API Calls Base", PerformanceCounterType.AverageBase),
            Tuple.Create(POOL, "Released Commands", PerformanceCounterType.NumberOfItems32),
            Tuple.Create(POOL, "Total Requests", PerformanceCounterType.NumberOfItems64),
            Tuple.Create(POOL, "Total GCed", PerformanceCounterType.NumberOfItems64),
            Tuple.Create(POOL, "Total Reused", PerformanceCounterType.NumberOfItems64),
            Tuple.Create(POOL, "Active Commands", PerformanceCounterType.NumberOfItems32),
            Tuple.Create(POOL, "Reuse Rate", PerformanceCounterType.RawFraction),
            Tuple.Create(POOL, "Reuse Rate Base", PerformanceCounterType.RawBase),
        };

        /// <summary>
        /// Checking Exists first lets callers pass categories that may be absent, so each test
        /// starts from a known state whatever earlier runs left behind.
        /// </summary>
        private static void DeleteIfExists(params string[] categories) {
            foreach (string category in categories)
                if (PerformanceCounterCategory.Exists(category))
                    PerformanceCounterCategory.Delete(category);
        }

        /// <summary>
        /// Builds a single-counter multi-instance category with empty help texts, used here to
        /// plant leftovers for the creator to deal with.
        /// </summary>
        private static void Add(string category, string counter, PerformanceCounterType type) {
            CounterCreationDataCollection counters = new CounterCreationDataCollection();
            counters.Add(new CounterCreationData(counter, "", type));
            PerformanceCounterCategory.Create(category, "", PerformanceCounterCategoryType.MultiInstance, counters);
        }

        [Fact]
        public void ProgramCreatesAllCounters() {
            // With all three categories removed, the checks below can pass only if the program
            // itself created them.
            DeleteIfExists(CACHE, API, POOL);

            // Main is static, so the target is null; the object array holds the one string[]
            // argument, here empty.
            typeof(PerfCounters).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });

            // Only existence is checked, so no counter instance is opened in this earlier test.
            foreach (var c in Expected)
                Assert.True(PerformanceCounterCategory.CounterExists(c.Item2, c.Item1), c.Item1 + "/" + c.Item2);
        }

        [Fact]
        public void ReinstallOverLeftoversLeavesCurrentCountersWithTheirTypes() {
            // "SelraNia" is deleted as well so that the Add below can create it afresh.
            DeleteIfExists("SelraNia", CACHE, API, POOL);
            Add("SelraNia", "Legacy Counter", PerformanceCounterType.NumberOfItems32);
            // The stale counter in the cache category is not in Expected, so CreateAll passes only
            // if it replaces the category.
            Add(CACHE, "Old Cache Counter", PerformanceCounterType.NumberOfItems32);

            PerfCounters.CreateAll();

            Assert.False(PerformanceCounterCategory.Exists("SelraNia"));
            // Mono creates a second category of a name that exists instead of refusing: the old one must be gone.
            Assert.Single(PerformanceCounterCategory.GetCategories(), c => c.CategoryName == CACHE);
            Assert.False(PerformanceCounterCategory.CounterExists("Old Cache Counter", CACHE));
            // Opening each counter read-only under instance "test" lets CounterType be compared
            // with the expected type.
            foreach (var c in Expected)
                using (PerformanceCounter counter = new PerformanceCounter(c.Item1, c.Item2, "test", true))
                    Assert.Equal(c.Item3, counter.CounterType);
        }
    }
}
