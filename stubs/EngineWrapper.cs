// Stand-in for the matching engine: not the real product's code.
// Keeps a project's records (<dataPath>/<project>.csv) and its API cache table (<dataPath>/<project>_cache.csv),
// scores records against values by an edit-distance similarity and writes result rows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dataladder.Data;
using DataMatch.DataStorage;

namespace SampleServiceNamespace
{
    public class EngineWrapper : IDisposable
    {
        private const string _dataTable = "data", _cacheTable = "cache";

        private readonly string _dataPath;
        private readonly TableFile _dataFile, _cacheFile;
        private readonly InMemoryTable _data, _cache;
        private double _threshold;

        // The flags and the string are options of the real engine that this stand-in does not use.
        public EngineWrapper(string projectName, bool option1, bool option2, string dataPath, string option3, bool option4, bool option5)
        {
            _dataPath = dataPath;
            _dataFile = new TableFile(Path.Combine(dataPath, projectName + ".csv"));
            _cacheFile = new TableFile(Path.Combine(dataPath, projectName + "_cache.csv"));
            if (!File.Exists(_dataFile.Path))
                Errors = $"Project file '{_dataFile.Path}' not found. ";
            _data = _dataFile.Read();
            _cache = _cacheFile.Read();
        }

        public object Lock { get; } = new object();
        public string Errors { get; set; } = string.Empty;
        public string[] Pathes => new[] { _dataFile.Path, _cacheFile.Path };
        public bool UseCacheTable { get; set; }
        public bool FloatThreshold { get; set; }

        public void SetThreshold(double threshold)
        {
            _threshold = FloatThreshold ? threshold * 100 : threshold;
        }

        // Columns of the answer: 0 the table (data or cache), 1 the record's line number, 2 the score from 0 to 100.
        public InMemoryTable FindMatches(string[] values, int maxRecords, bool bestFirst)
        {
            var scored = Score(_dataTable, _data, values);
            if (UseCacheTable)
                scored = scored.Concat(Score(_cacheTable, _cache, values));
            scored = scored.Where(r => (double)r[2] >= _threshold);
            if (bestFirst)
                scored = scored.OrderByDescending(r => (double)r[2]);
            InMemoryTable result = new InMemoryTable();
            result.Records.AddRange(scored.Take(maxRecords));
            return result;
        }

        public bool UpdateRecord(string table, long id, int strongDuplicates, int duplicates, ref string errMsg)
        {
            try
            {
                TableFile file = new TableFile(Path.Combine(_dataPath, table + ".csv"));
                InMemoryTable rows = file.Read();
                object[] row = { id.ToString(), strongDuplicates.ToString(), duplicates.ToString() };
                int index = rows.Records.FindIndex(r => (string)r[0] == (string)row[0]);
                if (index < 0)
                    rows.Records.Add(row);
                else
                    rows.Records[index] = row;
                file.Write(rows);
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        public void AddToCacheTableRecord(string[] values)
        {
            _cacheFile.Append(values);
            _cache.Records.Add(values);
        }

        public void Dispose()
        {
            _data.Records.Clear();
            _cache.Records.Clear();
        }

        private static IEnumerable<object[]> Score(string tableName, InMemoryTable table, string[] values)
        {
            for (int row = 0; row < table.RecordCount; row++)
            {
                double sum = 0;
                for (int column = 0; column < values.Length; column++)
                    sum += Similarity(values[column], (string)table.GetData(column, row) ?? "");
                yield return new object[] { tableName, row + 1, sum / values.Length };
            }
        }

        // 100 less the edit distance as a percentage of the longer value, ignoring case.
        private static double Similarity(string a, string b)
        {
            a = (a ?? "").Trim().ToLowerInvariant();
            b = b.Trim().ToLowerInvariant();
            if (a.Length == 0 && b.Length == 0)
                return 100;
            int[] previous = Enumerable.Range(0, b.Length + 1).ToArray();
            for (int i = 1; i <= a.Length; i++)
            {
                int[] current = new int[b.Length + 1];
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                    current[j] = Math.Min(Math.Min(current[j - 1], previous[j]) + 1, previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                previous = current;
            }
            return 100.0 * (1 - (double)previous[b.Length] / Math.Max(a.Length, b.Length));
        }
    }
}
