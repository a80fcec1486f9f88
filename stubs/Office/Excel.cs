// Stand-in for Excel's interop types, which can't run here: only the members that the add-in and its
// host use, over ClosedXML, so that the workbook is a real .xlsx file.
using System.Collections;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public bool DisplayAlerts { get; set; } = true;
        public bool Visible { get; set; }
        public Workbook ActiveWorkbook { get; set; }
    }

    public class Workbook
    {
        internal readonly XLWorkbook book;
        private readonly string path;

        public Workbook(string path)
        {
            this.path = Path.GetFullPath(path);
            book = new XLWorkbook(this.path);
            Worksheets = new Sheets(this);
        }

        public string Name { get { return Path.GetFileName(path); } }
        public bool Saved { get; set; } = true;
        /// <summary>Counts the changes to cells and sheets, so that a view knows when to refresh.</summary>
        public int Changes { get; private set; }
        public Sheets Worksheets { get; private set; }
        public Sheets Sheets { get { return Worksheets; } }
        public Worksheet ActiveSheet { get { return new Worksheet(this, book.Worksheets.FirstOrDefault(s => s.TabActive) ?? book.Worksheet(1)); } }

        internal void Changed()
        {
            Saved = false;
            Changes++;
        }

        public void Save()
        {
            book.Save();
            Saved = true;
        }

        /// <summary>
        /// Writes a copy to filename; the workbook keeps its own file and name.
        /// </summary>
        public void SaveCopyAs(string filename)
        {
            if (!Saved) Save();
            File.Copy(path, filename, true);
        }
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook workbook;

        internal Sheets(Workbook workbook)
        {
            this.workbook = workbook;
        }

        public int Count { get { return workbook.book.Worksheets.Count; } }

        /// <summary>A sheet by name; throws when there is none.</summary>
        public Worksheet this[string name]
        {
            get { return new Worksheet(workbook, workbook.book.Worksheet(name)); }
        }

        /// <summary>Adds a sheet before the active one.</summary>
        public Worksheet Add()
        {
            int n = Count + 1;
            while (workbook.book.Worksheets.Contains("Sheet" + n)) n++;
            int position = Count == 0 ? 1 : workbook.ActiveSheet.sheet.Position;
            Worksheet added = new Worksheet(workbook, workbook.book.Worksheets.Add("Sheet" + n, position));
            workbook.Changed();
            return added;
        }

        /// <summary>Goes by position, and goes on past a sheet deleted inside the loop.</summary>
        public IEnumerator GetEnumerator()
        {
            int position = 1;
            while (position <= Count)
            {
                IXLWorksheet sheet = workbook.book.Worksheet(position);
                yield return new Worksheet(workbook, sheet);
                if (position <= Count && workbook.book.Worksheet(position) == sheet) position++;
            }
        }
    }

    public class Worksheet
    {
        private readonly Workbook workbook;
        internal readonly IXLWorksheet sheet;

        internal Worksheet(Workbook workbook, IXLWorksheet sheet)
        {
            this.workbook = workbook;
            this.sheet = sheet;
        }

        public string Name { get { return sheet.Name; } set { sheet.Name = value; workbook.Changed(); } }
        public Range UsedRange { get { return new Range(workbook, sheet.RangeUsed() ?? sheet.Range(1, 1, 1, 1)); } }
        public Range Cells { get { return new Range(workbook, sheet.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber)); } }
        public SheetRanges Range { get { return new SheetRanges(workbook, sheet); } }

        public void Delete()
        {
            sheet.Delete();
            workbook.Changed();
        }
    }

    /// <summary>Range[cell1, cell2]: the block from the first cell of cell1 to the last of cell2.</summary>
    public class SheetRanges
    {
        private readonly Workbook workbook;
        private readonly IXLWorksheet sheet;

        internal SheetRanges(Workbook workbook, IXLWorksheet sheet)
        {
            this.workbook = workbook;
            this.sheet = sheet;
        }

        public Range this[object cell1, object cell2]
        {
            get { return new Range(workbook, sheet.Range(((Range)cell1).range.FirstCell().Address, ((Range)cell2).range.LastCell().Address)); }
        }
    }

    public class RangeCount
    {
        public int Count { get; internal set; }
    }

    public class Range
    {
        private readonly Workbook workbook;
        internal readonly IXLRange range;

        internal Range(Workbook workbook, IXLRange range)
        {
            this.workbook = workbook;
            this.range = range;
        }

        public RangeCount Rows { get { return new RangeCount { Count = range.RowCount() }; } }
        public RangeCount Columns { get { return new RangeCount { Count = range.ColumnCount() }; } }
        public Range Cells { get { return this; } }

        /// <summary>The cell at row and column from 1, counted from this range's first cell.</summary>
        public Range this[int row, int column]
        {
            get
            {
                IXLCell first = range.FirstCell();
                return new Range(workbook, range.Worksheet.Cell(first.Address.RowNumber + row - 1, first.Address.ColumnNumber + column - 1).AsRange());
            }
        }

        /// <summary>
        /// The first cell's value: a number is a double, text a string, a blank null. Setting an
        /// object[,] writes the block from the first cell.
        /// </summary>
        public dynamic Value2
        {
            get
            {
                XLCellValue value = range.FirstCell().Value;
                if (value.IsBlank) return null;
                if (value.IsNumber) return value.GetNumber();
                if (value.IsBoolean) return value.GetBoolean();
                if (value.IsDateTime) return value.GetDateTime().ToOADate();
                return value.ToString();
            }
            set
            {
                object[,] block = value as object[,] ?? new object[,] { { value } };
                for (int r = 0; r < block.GetLength(0); r++)
                {
                    for (int c = 0; c < block.GetLength(1); c++)
                    {
                        range.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(block[r, c]);
                    }
                }
                workbook.Changed();
            }
        }
    }
}
