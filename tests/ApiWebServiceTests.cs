/*
 * Runs ApiWebService against real files. Each test writes a project's records as comma-separated
 * lines into a fresh temporary folder and points the static settings at that folder. It then
 * reinitialises the service, calls it, and reads back the result table and cache files. Result
 * lines hold an id, a strong-duplicate count and a duplicate count, as in "7,1,1".
 */
using System;
using System.IO;
using SampleWebService.Properties;
using Xunit;

namespace SampleWebService.Tests
{
    // The engines and settings are static: one class, so xunit runs the tests one at a time, each with a project of its own.
    public class ApiWebServiceTests
    {
        /// <summary>
        /// With the stub's similarity, _exact scores 100 against John,Smith,Boston. _near scores 85
        /// against it: Jon gives 75, Smyth gives 80 and Boston gives 100. _other is far from every
        /// record used here.
        /// </summary>
        private static readonly string[] _exact = { "John", "Smith", "Boston" };
        private static readonly string[] _near = { "Jon", "Smyth", "Boston" };
        private static readonly string[] _other = { "Anna", "Lee", "Rome" };
        /// <summary>
        /// xunit builds a new instance per test, so each test gets its own GUID-named folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        // Writes the project's records (none: no data file) into a new DataPath and starts the engines from the settings.
        private ApiWebService Start(string project, string options, params string[] records)
        {
            Directory.CreateDirectory(_dir);
            // A null array passed to the params parameter writes no data file, as the missing-file
            // test needs.
            if (records != null)
                File.WriteAllLines(DataFile(project), records);
            // These settings are static, so they must be set before the service is built and
            // reinitialised.
            Settings.Default["DataPath"] = _dir;
            Settings.Default["ForGuiExplanation"] = $"ProjectName = {project}; {options}";
            ApiWebService service = new ApiWebService();
            service.ReInit();
            return service;
        }

        private string DataFile(string table) => Path.Combine(_dir, table + ".csv");

        /// <summary>
        /// Trim drops the trailing newline that whole-file writes leave, and a missing file reads
        /// as "".
        /// </summary>
        private string Read(string table) => File.Exists(DataFile(table)) ? File.ReadAllText(DataFile(table)).Trim() : "";

        [Fact]
        public void InitLoadsTheProjectsNamedInTheSettings()
        {
            ApiWebService service = Start("Loaded", "ResultTable = R", "John,Smith,Boston");
            service.Init();
            Assert.Equal(new[] { "Loaded" }, service.GetLoadedProjects());
        }

        [Fact]
        public void MatchAndInsertSyncCountsStrongAndOtherDuplicates()
        {
            ApiWebService service = Start("Sync", "ResultTable = R", "John,Smith,Boston", "jon,smyth,boston", "Mary,Johnson,Chicago");
            Assert.Equal("Matching ok.", service.MatchAndInsertSync("Sync", 7, _exact));
            // Against the three records, John,Smith,Boston scores 100 and counts as strong.
            // jon,smyth,boston scores 85 after lowercasing and counts as a duplicate.
            Assert.Equal("7,1,1", Read("R"));
            // A project absent from the settings is refused with a "Not loaded." message.
            Assert.Contains("Not loaded.", service.MatchAndInsertSync("Unknown", 7, _exact));
        }

        [Fact]
        public void MatchAndInsertCachesOnlyValuesWithoutDuplicates()
        {
            ApiWebService service = Start("Async", "ResultTable = R; Cache = ExceptDuplicates", "John,Smith,Boston");
            service.MatchAndInsert("Async", 1, _other);
            service.MatchAndInsert("Async", 2, _near);
            // _other finds no duplicate, so it is cached. _near is only a non-strong duplicate of
            // John,Smith,Boston, which is enough to keep it out of the cache under
            // ExceptDuplicates. Replace removes Windows line endings.
            Assert.Equal("1,0,0\n2,0,1", Read("R").Replace("\r", ""));
            Assert.Equal("Anna,Lee,Rome", Read("Async_cache"));
        }

        [Fact]
        public void AddToCachedTableMakesTheValuesADuplicate()
        {
            ApiWebService service = Start("Cached", "ResultTable = R", "Mary,Johnson,Chicago");
            Assert.True(service.AddToCachedTable("Cached", _other));
            service.MatchAndInsertSync("Cached", 3, _other);
            // The only record close to _other is the copy just added to the cache, and it scores
            // 100, hence one strong duplicate.
            Assert.Equal("3,1,0", Read("R"));
            Assert.False(service.AddToCachedTable("Unknown", _other));
        }

        [Fact]
        public void ReInitReloadsTheData()
        {
            ApiWebService service = Start("Reloaded", "ResultTable = R", "Mary,Johnson,Chicago");
            service.MatchAndInsertSync("Reloaded", 4, _exact);
            File.AppendAllText(DataFile("Reloaded"), "John,Smith,Boston\n");
            service.ReInit();
            service.MatchAndInsertSync("Reloaded", 4, _exact);
            // The stub's UpdateRecord replaces the row with the same id, so the earlier "4,0,0" is
            // overwritten and R keeps one line.
            Assert.Equal("4,1,0", Read("R"));
        }

        [Fact]
        public void GetErorsReportsAMissingDataFileOnceAndGetPathesListsTheFiles()
        {
            ApiWebService service = Start("Missing", "ResultTable = R", null);
            Assert.Contains(DataFile("Missing"), Assert.Single(service.GetErors()));
            // The error is expected once. The next call returns a single empty string.
            Assert.Equal(new[] { "" }, service.GetErors());
            // Data file first, then the cache file, even though neither exists.
            Assert.Equal(new[] { DataFile("Missing"), DataFile("Missing_cache") }, service.GetPathes());
        }

        [Theory]
        [InlineData("Allways", "John", true)]
        [InlineData("ExceptStrongDuplicates", "John", false)]
        [InlineData("ExceptStrongDuplicates", "Jon", true)]
        [InlineData("None", "Anna", false)]
        public void CacheOptionsDecideWhatIsCached(string option, string firstName, bool cached)
        {
            // Combining option and name gives each case its own project files.
            string project = option + firstName;
            ApiWebService service = Start(project, "ResultTable = R; Cache = " + option, "John,Smith,Boston");
            // "John" pairs with Smith for an exact match, any other name with Smyth. With Allways
            // the exact values are cached; ExceptStrongDuplicates skips them but caches "Jon". The
            // file exists only if something was cached.
            string[] values = { firstName, firstName == "John" ? "Smith" : "Smyth", "Boston" };
            Assert.Equal("Matching ok.", service.MatchAndInsertSync(project, 5, values));
            Assert.Equal(cached, File.Exists(DataFile(project + "_cache")));
        }

        [Theory]
        [InlineData("NoTable", "Cache = Allways", "Matching ok.ResultTable  missing. ")]
        [InlineData("BadTable", "ResultTable = missing/R; Cache = Allways", "udate: ")]
        [InlineData("BadCache", "ResultTable = R; Cache = Sometimes", "Matching ok.Unknown Cache value 'Sometimes'. ")]
        public void AMissingResultTableOrBadSettingIsReported(string project, string options, string answer)
        {
            // Each case expects the answer to start with the given text, and no cache file to be
            // written, even when Cache is Allways. A ResultTable under a missing folder makes the
            // result update fail.
            ApiWebService service = Start(project, options, "John,Smith,Boston");
            Assert.StartsWith(answer, service.MatchAndInsertSync(project, 6, _exact));
            Assert.False(File.Exists(DataFile(project + "_cache")));
        }
    }
}
