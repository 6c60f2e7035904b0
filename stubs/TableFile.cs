// Stand-in for the matching engine's table storage: not the real product's code.
// One table as a text file, one record a line, fields separated by commas, no header.
using System;
using System.IO;
using System.Linq;
using dataladder.Data;

namespace DataMatch.DataStorage
{
    public class TableFile
    {
        private const char _fieldSeparator = ',';

        public TableFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public InMemoryTable Read()
        {
            InMemoryTable table = new InMemoryTable();
            if (File.Exists(Path))
                foreach (string line in File.ReadAllLines(Path).Where(l => l.Length > 0))
                    table.Records.Add(line.Split(_fieldSeparator));
            return table;
        }

        public void Write(InMemoryTable table)
        {
            File.WriteAllLines(Path, table.Records.Select(r => string.Join(_fieldSeparator.ToString(), r)));
        }

        public void Append(string[] values)
        {
            File.AppendAllText(Path, string.Join(_fieldSeparator.ToString(), values) + Environment.NewLine);
        }
    }
}
