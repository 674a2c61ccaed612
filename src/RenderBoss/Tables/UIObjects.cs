using AppKit;
using CoreGraphics;
using Foundation;
using RenderBoss.Renders;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace RenderBoss.Tables
{
  /// <summary>
  /// A class that carries the contents of a view, independent of the object UI.
  /// </summary>
  public class TableForUI : SelfLogging
  {
    /// <summary>
    /// Calculated hash of all cells.
    /// </summary>
    public string hash
    {
      // The hash covers cell text only, so a color change alone does not change it. An all-empty
      // table returns an empty string instead of an MD5.
      get
      {
        string concatenatedText = string.Empty;
        foreach (Row r in rows)
        {
          foreach (Cell c in r.cells)
          {
            concatenatedText += c.Text;
          }
        }

        if (concatenatedText == string.Empty)
        {
          return concatenatedText;
        }

        return QuaviBex.Tools.getMD5(concatenatedText);
      }
    }

    /// <summary>
    /// Rows in table.
    /// </summary>
    public int RowCount
    {
      get
      {
        return rows.Count;
      }
    }

    /// <summary>
    /// Number of cells.
    /// </summary>
    public int CellCount
    {
      get
      {
        int count = 0;
        foreach (Row row in rows)
        { count += row.CellCount; }
        return count;
      }
    }

    /// <summary>
    /// List of the width, in points or percentage, of each column.
    /// </summary>
    public List<int> columnWidths
    {
      // Not read anywhere in this class. Widths are taken from columns.
      get; set;
    }

    /// <summary>
    /// Width types for columns.
    /// </summary>
    enum ColumnWidthType
    {
      Percentage, Pixels
    }


    /// <summary>
    /// Stays at its default, Percentage, unless set. Only the string-array constructor sets it
    /// explicitly.
    /// </summary>
    private ColumnWidthType colWidthType;

    /// <summary>
    /// List of rows in the table.
    /// </summary>
    private List<Row> rows = new List<Row>();

    /// <summary>
    /// List of columns, with names and relative/absolute widths
    /// </summary>
    public List<Column> columns
    {
      get; set;
    }    
    
    /// <summary>
    /// Empty table with no columns.
    /// </summary>
    public TableForUI()
    {

    }

    /// <summary>
    /// Creates a new table with columns of equal width. Column is created for each item 
    /// in the argument array.
    /// </summary>
    /// <param name="columnNames">Array of names for columns.</param>
    public TableForUI(string[] columnNames)
    {
      if (this.columns == null)
      {
        this.columns = new List<Column>();
      }
      if (columnNames == null || columnNames.Length == 0)
      {
        return;
      }

      // Integer division can leave the widths summing to less than 100. For example, 3 columns get
      // 33 each, a total of 99. FillUITable rescales by the actual total.
      int value = 100 / columnNames.Length;
      colWidthType = ColumnWidthType.Percentage;
      foreach (string s in columnNames)
      {
        Column newCol = new Column(s, value);
        this.columns.Add(newCol);
      }
    }

    /// <summary>
    /// New table with custom list of columns.
    /// </summary>
    /// <param name="columns">Column array.</param>
    public TableForUI(Column[] columns)
    {
      if (this.columns == null)
      {
        this.columns = new List<Column>();
      }
      if (columns == null)
      {
        return;
      }
      this.columns.AddRange(columns);
    }

    /// <summary>
    /// Adds a new row to the data source.
    /// </summary>
    /// <param name="newRow"></param>
    public void addRow(Row newRow)
    {
      rows.Add(newRow);
    }

    /// <summary>
    /// An index out of range is logged and returns null rather than throwing.
    /// </summary>
    public Row getRow(int row)
    {
      try
      {
        return rows[row];
      }
      catch (Exception e)
      {
        SelfLogging.LogError(e, string.Format("Retrieving value from table. Row {0}", row), true);

        return null;
      }
    }

    /// <summary>
    /// Returns null for a bad row or column. The table delegate then leaves that cell blank.
    /// </summary>
    public Cell getCellAt(int row, int col)
    {
      try
      {
        return rows[row].cells[col];
      }
      catch (Exception e)
      {
        SelfLogging.LogError(e, string.Format("Retrieving value from table. Row {0}, Col {1}", row, col), true);

        return null;
      }
    }    
    
    /// <summary>
    /// Fills a TableView with the contents of this TableForUI object.
    /// TableForUI should have any contents bound to this object.
    /// </summary>
    /// <returns></returns>
    public void FillUITable(NSTableView UITable, bool replaceAllColumns = false)
    {
      TableDataSource tableData = new TableDataSource();

      // Calculate total width
      int totalWidth = 0;

      // The sum of the column widths is the divisor for the percentages. It is set to 1 when zero
      // to avoid dividing by zero.
      if (colWidthType == ColumnWidthType.Percentage && columns != null)
      {
        foreach (Column col in columns)
        {
          totalWidth += col.width;
        }

        if (totalWidth == 0) { totalWidth = 1; }
      }

      if (columns != null)
      {
        if (replaceAllColumns)
        {
          // Always removes the first column until none remain, because indexes shift after each
          // removal.
          while (UITable.ColumnCount > 0)
          {
            UITable.RemoveColumn((NSTableColumn)UITable.AccessibilityColumns[0]);
          }

          foreach (Column col in columns)
          {
            NSTableColumn newColumn = new NSTableColumn();
            newColumn.Title = col.name;
            if (colWidthType == ColumnWidthType.Percentage && col.width > 0)
            {
              // Splits the table's current bounds by share. For example, widths 25 and 75 on a
              // 400-point table give 100 and 300.
              int colWidth = (int)(((double)col.width / (double)totalWidth) * (UITable.Bounds.Width));
              newColumn.Width = colWidth;
            }
            else
            {
              newColumn.Width = col.width;
            }

            UITable.AddColumn(newColumn);
          }
        }
        else
        {
          for (int i = 0; i < columns.Count; i ++)
          {
            Column col = columns[i];
            int colWidth;
            if (colWidthType == ColumnWidthType.Percentage && col.width > 0)
            {
              colWidth = (int)(((double)col.width / (double)totalWidth) * (UITable.Bounds.Width));
            }
            else
            {
              colWidth = col.width;
            }

            // Existing UI columns are retitled and resized in place. Extra columns are added. UI
            // columns beyond this table's list are left as they are.
            if (i < UITable.ColumnCount)
            {
              NSTableColumn column = (NSTableColumn)UITable.AccessibilityColumns[i];              
              column.Title = columns[i].name;
              if (colWidth > 0)
              { column.Width = colWidth; }
            }
            else
            {
              NSTableColumn newColumn = new NSTableColumn();
              newColumn.Title = columns[i].name;
              if (colWidth > 0)
              {
                newColumn.Width = colWidth;
              }
              UITable.AddColumn(newColumn);
            }
          }
        }
      }

      // A new data source and delegate are attached on every fill. The delegate keeps only the
      // data source, which in turn keeps this table.
      tableData.SourceTable = this;
      UITable.DataSource = tableData;
      RenderJobTableDelegate del = new RenderJobTableDelegate(tableData);
      UITable.Delegate = del;
    }
  }

  /// <summary>
  /// Reports the row count. Cell views come from RenderJobTableDelegate.GetViewForItem.
  /// </summary>
  public class TableDataSource : NSTableViewDataSource
  {
    public TableForUI SourceTable = new TableForUI();

    public TableDataSource()
    {

    }

    public override nint GetRowCount(NSTableView tableView)
    {
      return SourceTable.RowCount;
    }
  }

  /// <summary>
  /// Handles the stylish display of Table-like UI Objects.
  /// Each view to be updated in the UI requires one of these.
  /// </summary>
  public class RenderJobTableDelegate : NSTableViewDelegate
  {
    /// <summary>
    /// Reference to the data source.
    /// </summary>
    private TableDataSource DataSource;

    /// <summary>
    /// Text label that will become each cell.
    /// </summary>
    private const string CellIdentifier = "Cell";        

    public RenderJobTableDelegate(TableDataSource datasource)
    {
      DataSource = datasource;
    }

    /// <summary>
    /// Matches by reference against the table's current column order. Returns -1 when the column is
    /// not found.
    /// </summary>
    private int getIndexOfColumn(NSTableView table, NSTableColumn tableColumn)
    {
      for (int i = 0; i < table.AccessibilityColumns.Length; i ++)
      {
        if (table.AccessibilityColumns[i] == tableColumn)
        {
          return i;
        }
      }

      return -1;
    }

    public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
    {
      // Reuses a view by identifier when available. New views are created clear, borderless and
      // read-only.
      NSTextField view = (NSTextField)tableView.MakeView(CellIdentifier, this);
      if (view == null)
      {
        view = new NSTextField();
        view.Identifier = CellIdentifier;
        view.BackgroundColor = NSColor.Clear;
        view.Bordered = false;
        view.Selectable = false;
        view.Editable = false;
      }
      // A reused view is cleared of the text and colors of the row it showed before.
      view.StringValue = string.Empty;
      view.BackgroundColor = NSColor.Clear;
      view.TextColor = NSColor.LabelColor;

      int colIndex = this.getIndexOfColumn(tableView, tableColumn);
      Cell cellObject = null;
      if (colIndex != -1)
      {
        cellObject = DataSource.SourceTable.getCellAt((int)row, colIndex);
      }

      if (cellObject != null)
      {
        view.StringValue = cellObject.Text;
        var ownerRow = cellObject.parent;

        if (ownerRow != null)
        {
          // Colors are applied only when the cell has its own color or the row pushes its
          // non-default color. When applyColorToCells is set, the row's colors replace the cell's.
          if (!cellObject.ColorIsDefault || (ownerRow.applyColorToCells && !ownerRow.ColorIsDefault))
          {
            Color bgColor = cellObject.BackColor;
            Color fgColor = cellObject.ForeColor;
            if (cellObject.parent.applyColorToCells)
            {
              bgColor = cellObject.parent.BackColor;
              fgColor = cellObject.parent.ForeColor;
            }
            view.BackgroundColor = QuaviBex.MacTools.NSColorFromColor(bgColor);
            view.TextColor = QuaviBex.MacTools.NSColorFromColor(fgColor);
            view.Bordered = false;
          }
        }
      }

      return view;
    }
  }

  /// <summary>
  /// Class to hold Text properties for ListView updates.
  /// </summary>
  public class UpdatedListViewItem
  {
    public bool ValueChanged = false;
    public string Text = string.Empty;
    public Color BackColor = Color.White;
    public Color ForeColor = Color.Black;

    public UpdatedListViewItem()
    {
    }
  }

  /// <summary>
  /// Class to hold cell properties for UI table object.
  /// </summary>
  public class Cell
  {
    public Row parent;

    public Color BackColor
    {
      get
      {
        return this._bgcolor;
      }
      set
      {
        // Setting either color, even to the default value, marks the cell as custom-colored.
        this.ColorIsDefault = false;
        this._bgcolor = value;
      }
    }

    public Color ForeColor
    {
      get
      {
        return this._fgcolor;
      }
      set
      {
        this.ColorIsDefault = false;
        this._fgcolor = value;
      }
    }

    public string Text = string.Empty;
    public bool ValueChanged = false;

    public bool ColorIsDefault = true;

    private Color _bgcolor = Color.White;
    private Color _fgcolor = Color.Black;
    public Cell(Row parentRow, string text)
    {
      parent = parentRow;
      this.Text = text;

      // Only the text constructor marks the cell as changed.
      this.ValueChanged = true;
    }

    public Cell(Row parentRow)
    {
      this.parent = parentRow;
    }
  }

  /// <summary>
  /// Class to hold Row properties for UI table object.
  /// </summary>
  public class Row
  {
    /// <summary>
    /// The colors the cells are painted with.
    /// </summary>
    public Color BackColor
    {
      get
      {
        return this._bgcolor;
      }
      set
      {
        this.ColorIsDefault = false;
        this._bgcolor = value;
      }
    }

    /// <summary>
    /// The text color for cell text.
    /// </summary>
    public Color ForeColor
    {
      get
      {
        return this._fgcolor;
      }
      set
      {
        this.ColorIsDefault = false;
        this._fgcolor = value;
      }
    }

    /// <summary>
    /// Font for all cells in a row.
    /// </summary>
    public Font font;

    /// <summary>
    /// Set to false once the color for the row has been changed from the UI default.
    /// </summary>
    public bool ColorIsDefault
    { get; set; } = true;

    /// <summary>
    /// UI Objects that share the data should have this set to true
    /// </summary>
    public bool applyColorToCells
    { get; set; } = true;

    /// <summary>
    /// List of cells in this row. Index values = column index.
    /// </summary>
    public List<Cell> cells { get; } = new List<Cell>();

    /// <summary>
    /// Length of cells.
    /// </summary>
    public int CellCount
    {
      get
      {
        return this.cells.Count;
      }
    }

    /// <summary>
    /// Private color variables.
    /// </summary>
    private Color _bgcolor = Color.White, _fgcolor = Color.Black;

    /// <summary>
    /// Remove newlines from strings.
    /// </summary>
    public bool singleLine = true;

    /// <summary>
    /// Any object that populated the row.
    /// </summary>
    public object dataSource;

    /// <summary>
    /// True if any cell in the row has changed.
    /// </summary>
    public bool ValueChanged
    {
      get
      {
        foreach (Cell c in cells)
        {
          if (c.ValueChanged)
          { return true; }
        }
        return false;
      }
    }

    /// <summary>
    /// Create empty cell list.
    /// </summary>
    public Row()
    {
    }

    /// <summary>
    /// Assigns the source of the data. The source is cast to an object directly when requested.
    /// </summary>
    /// <param name="src"></param>
    public Row(object src)
    {
      dataSource = src;
    }

    /// <summary>
    /// Cells added here bypass Add, so singleLine newline stripping does not apply to them. A null
    /// values array throws.
    /// </summary>
    public Row(string[] values, object source = null)
    {
      foreach (string s in values)
      {
        Cell newCell = new Cell(this, s);
        cells.Add(newCell);
      }

      if (source != null) { dataSource = source; }
    }

    /// <summary>
    /// Adds an existing Cell object to this row.
    /// </summary>
    /// <param name="newCell"></param>
    public void Add(Cell newCell)
    {
      if (singleLine)
      {
        // Stripping covers CRLF, LF and CR. Null text throws.
        newCell.Text = newCell.Text.Replace(Environment.NewLine, string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty);
      }
      cells.Add(newCell);
    }
    public void Add(string cellText)
    {
      Cell newCell = new Cell(this, cellText);
      this.Add(newCell);
    }
  }

  /// <summary>
  /// Column object = name and width of column.
  /// </summary>
  public class Column
  {
    public string name;
    public int width;

    public Column(string name, int width)
    {
      this.name = name;
      this.width = width;
    }
  }
}
