// Stand-in for the matching engine's in-memory table: not the real product's code.
// Rows of values, read by column and row.
using System.Collections.Generic;

namespace dataladder.Data
{
    public class InMemoryTable
    {
        public List<object[]> Records { get; } = new List<object[]>();

        public int RecordCount => Records.Count;

        public object GetData(int column, int row)
        {
            object[] record = Records[row];
            return column < record.Length ? record[column] : null;
        }
    }
}
