/*
 * Builds a read-only window showing the details of one voucher in two stacked grids inside a
 * horizontal split. The top grid has one row per VoucherDetail. The bottom grid flattens the bill
 * allocations of every detail into a single list. All the work happens once in the constructor: it
 * sets up the form, fills each grid from the same detail list, and wraps each grid in a panel
 * under a captioned section label made by BuildSectionLabel.
 */
using App.Accounting;
using App.Strings;
using TaldeTor.Models;

namespace Ledger;

/// <summary>
/// Voucher-detail view. Top grid: the voucher's
/// transaction rows; bottom grid: the bill allocations under it.
/// </summary>
public class BillAllocationForm : Form {
    public BillAllocationForm(List<VoucherDetail> details) {
        // A null list is treated as empty, so the form still opens with both grids showing headers
        // and no rows.
        if (details == null) {
            details = new List<VoucherDetail>();
        }

        FormStyler.ConfigureContainer(this);
        FormStyler.ClampFormToScreen(this);
        Text = StringTable.VoucherDetailTitle();
        Width = 980;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = FormStyler.GridBackground;
        Font = FormStyler.BodyFont;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        MaximizeBox = true;
        // With horizontal orientation, Panel1 is the top pane and Panel2 the bottom one. The
        // 340-pixel splitter distance gives the top grid a little over half of the 640-pixel
        // starting height.
        SplitContainer splitContainer = new SplitContainer {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 340,
            BackColor = FormStyler.BorderColor
        };
        DataGridView dataGridView = new DataGridView {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AutoGenerateColumns = false
        };
        FormStyler.StyleDataGrid(dataGridView);
        // Column order is the contract for the Rows.Add call below. The ten columns here must line
        // up one-to-one with the ten values passed per row. FillWeight values are relative shares
        // of the width, not pixel sizes.
        dataGridView.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.ItemHeader(),
            FillWeight = 25f
        });
        dataGridView.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.LedgerHeader(),
            FillWeight = 20f
        });
        dataGridView.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.BatchHeader(),
            FillWeight = 15f
        });
        dataGridView.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.DecodedString72(),
            FillWeight = 14f
        });
        dataGridView.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.QuantityHeader(),
            FillWeight = 8f,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        dataGridView.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.DecodedString61(),
            FillWeight = 10f,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        dataGridView.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.DecodedString62(),
            FillWeight = 11f,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        dataGridView.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.DiscountHeader(),
            FillWeight = 8f,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        dataGridView.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.OtherChargesHeader(),
            FillWeight = 8f,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        dataGridView.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.InterestHeader(),
            FillWeight = 8f,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        foreach (VoucherDetail item in details) {
            // A null Party shows a fallback string from StringTable instead of an empty cell.
            // Quantity goes through DecimalRounding.FormatAmount. Every other numeric field uses
            // the shared AmountFormat pattern.
            dataGridView.Rows.Add(item.ItemName, item.LedgerName, item.Batch, item.Party ?? StringTable.DecodedString35(), DecimalRounding.FormatAmount(item.Quantity), item.Rate.ToString(StringTable.AmountFormat()), item.Amount.ToString(StringTable.AmountFormat()), item.Discount.ToString(StringTable.AmountFormat()), item.OtherCharges.ToString(StringTable.AmountFormat()), item.Interest.ToString(StringTable.AmountFormat()));
        }

        Label label = BuildSectionLabel(StringTable.TransactionsCaption());
        Panel panel = new Panel {
            Dock = DockStyle.Fill
        };
        // The grid is added before the label on purpose. WinForms docks later-added controls
        // first, so the label takes its top strip and the Fill-docked grid takes the remaining
        // space. Adding them in the other order would let the grid sit under the label.
        panel.Controls.Add(dataGridView);
        panel.Controls.Add(label);
        DataGridView dataGridView2 = new DataGridView {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AutoGenerateColumns = false
        };
        FormStyler.StyleDataGrid(dataGridView2);
        dataGridView2.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.BillTypeHeader(),
            FillWeight = 20f
        });
        dataGridView2.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.BillNameHeader(),
            FillWeight = 40f
        });
        dataGridView2.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.DecodedString62(),
            FillWeight = 20f,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        dataGridView2.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = StringTable.CostCentreHeader(),
            FillWeight = 10f
        });
        // Allocations from all details are concatenated in detail order, and a null Allocations
        // list counts as empty. The bottom grid therefore does not show which detail each
        // allocation came from.
        foreach (BillAllocation allocation in details.SelectMany((VoucherDetail detail) => detail.Allocations ?? new List<BillAllocation>())) {
            // The four values map by position to the four columns above. The fourth column is
            // filled from allocation.Side.
            dataGridView2.Rows.Add(allocation.BillType, allocation.Name, allocation.Amount.ToString(StringTable.AmountFormat()), allocation.Side);
        }

        Label label2 = BuildSectionLabel(StringTable.AllocationsCaption());
        Panel panel2 = new Panel {
            Dock = DockStyle.Fill
        };
        // Same add order as the top section, so the caption stays above the allocation grid.
        panel2.Controls.Add(dataGridView2);
        panel2.Controls.Add(label2);
        splitContainer.Panel1.Controls.Add(panel);
        splitContainer.Panel2.Controls.Add(panel2);
        Controls.Add(splitContainer);
    }

    /// <summary>
    /// Makes the 34-pixel, top-docked caption strip used above each grid. The given caption is
    /// appended to a fixed prefix from StringTable.
    /// </summary>
    private static Label BuildSectionLabel(string caption) {
        return new Label {
            Text = StringTable.DecodedString19() + caption,
            Dock = DockStyle.Top,
            Height = 34,
            Font = FormStyler.SubheadingFont,
            ForeColor = FormStyler.TextColor,
            BackColor = FormStyler.WhiteColor,
            TextAlign = ContentAlignment.MiddleLeft
        };
    }
}
