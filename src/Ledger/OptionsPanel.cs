/*
 * Builds a scrolling settings screen of card panels that load values from several settings stores,
 * let the user edit them, and write them back on Save or when the host asks to close. Right after
 * loading, and again after every save, reload or revert, a baseline of each editor's trimmed text
 * or checkbox state is captured into a dictionary; unsaved changes are found by comparing against
 * it. Ledger-name combos are filled from database group queries or candidate lists. They get
 * autocomplete, and typed names that match no known ledger are shown in a warning colour. A hidden
 * one-pixel focus sink takes focus on Enter or on a click on empty space, so the editor being left
 * commits its value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Allocation;
using App.Accounting;
using App.Strings;

namespace Ledger
{
    /// <summary>
    /// A user control that fills its host and is the whole options screen; the host calls
    /// ConfirmClose before leaving it and ReloadSettings to refresh it from storage.
    /// </summary>
    public class OptionsPanel : UserControl
    {
        /// <summary>
        /// Creates every card and editor, reading each editor's value from storage as it is
        /// created, then wires up focus handling and captures the first baseline. Rows inside a
        /// card are placed by their row index: 48 + index × 32 pixels from the card's top.
        /// </summary>
        public OptionsPanel()
        {
            FormStyler.ConfigureContainer(this);
            Dock = DockStyle.Fill;
            BackColor = FormStyler.GridBackground;

            var header = FormStyler.CreateHeaderPanel(StringTable.aiF(), StringTable.alN(), null);
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24, 16, 24, 16) };
            var flow = new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Width=960};
            var servicePanel = FormStyler.CreateCardPanel(StringTable.aln(), 920, 208);
            // The service text box is row 0. The status label and the three buttons below it use
            // fixed positions, at y = 78 and y = 110.
            _txtCp = AddTextBox(servicePanel, StringTable.alO(), SecureSettings.LoadPrimaryValue(), 0);
            _lastBackupLabel = new Label { Text = LicenseInfo.GetStatusText(), AutoSize = false, Width = 860, Height = 28, Location = new Point(24, 78), ForeColor = FormStyler.SubtextColor, Font = FormStyler.CaptionFont };
            servicePanel.Controls.Add(_lastBackupLabel);
            _btnBackupNow = CreateButton(StringTable.alo(), new Point(24, 110), OnActivateClicked, FormStyler.AccentColor); servicePanel.Controls.Add(_btnBackupNow);
            servicePanel.Controls.Add(CreateButton(StringTable.alP(), new Point(170, 110), OnRefreshLicenseClicked, FormStyler.AccentColor));
            servicePanel.Controls.Add(CreateButton(StringTable.alp(), new Point(316, 110), OnSaveServiceUrlClicked, FormStyler.ButtonColor));
            var ledgerPanel = FormStyler.CreateCardPanel(StringTable.alQ(), 920, 350);
            // GetDecimal returns the stored value, or the given default when there is none.
            // AddNumber then clamps it to 0..100000000, so a stored negative value shows as 0.
            _nudVat=AddNumber(ledgerPanel,StringTable.alq(),GetDecimal(StringTable.DecodedString8(),49000),0);
            _nudCeiling=AddNumber(ledgerPanel,StringTable.alR(),GetDecimal(StringTable.Wa(),2500),1);
            _txtDefaultGroup=AddTextBox(ledgerPanel,StringTable.alr(),LedgerQueries.ResolveDefaultGroup(null),2);
            _nudRateBefore=AddNumber(ledgerPanel,StringTable.alS(),GetDecimal(StringTable.TV(),1),3);
            _nudRateOnward=AddNumber(ledgerPanel,StringTable.als(),GetDecimal(StringTable.Tv(),2),4);
            string primaryLedger = CashLedger.GetPrimaryLedger(null);
            _cmbTimeZone=AddGroupCombo(ledgerPanel,StringTable.Xm(),primaryLedger,5,CashLedger.LedgerSources);
            // Unlike the other numbers, this one is read through BillAllocator2 and limited to
            // whole numbers from 0 to 100. Its Maximum is set after AddNumber has already clamped
            // the value to the wider range.
            _nudDocRetry=AddNumber(ledgerPanel,StringTable.alT(),(decimal)BillAllocator2.ReadPercentSetting(null),6);_nudDocRetry.DecimalPlaces=0;_nudDocRetry.Maximum=100;
            _chkCod=new CheckBox{Text=StringTable.alt(),Location=new Point(24,272),AutoSize=true,ForeColor=FormStyler.TextColor,Font=FormStyler.BodyFont,Checked=BillAllocator2.IsTraceEnabled(null)};ledgerPanel.Controls.Add(_chkCod);
            var voucherPanel = FormStyler.CreateCardPanel(StringTable.alU(), 920, 160);
            int y = 0;
            // One combo row per voucher kind, at rows 0, 1 and 2. Each kind is stored with its
            // combo so that reload and save can find the setting behind it.
            foreach (var kind in new[] { StringTable.DecodedString112(), StringTable.CachedString430(), StringTable.aBO() })
            {
                // The choices are the voucher names listed for the database path held in
                // LocalDatabase, and the current choice is resolved from the kind's display name.
                // The row label is the kind followed by a fixed suffix.
                string displayName = VoucherDialog.KindDisplayName(kind); var combo = AddListCombo(voucherPanel, kind + StringTable.alu(), VoucherLookup.ResolveVoucherName(displayName, kind, null), y++, VoucherLookup.ListVoucherNames(LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? StringTable.DecodedString35(), kind));
                _pdfMappingCombos.Add((kind, combo));
            }
            var gstPanel = FormStyler.CreateCardPanel(StringTable.alV(), 920, 160);
            _accountOwnerCombo=AddListCombo(gstPanel,StringTable.XN(),GstLedgerHelper.GetCgstLedger(null),0,GstCandidates.LoadFirstCandidates(null));
            _assetOwnerCombo=AddListCombo(gstPanel,StringTable.Xn(),GstLedgerHelper.GetSgstLedger(null),1,GstCandidates.LoadSecondCandidates(null));
            _liabilityOwnerCombo=AddListCombo(gstPanel,StringTable.XO(),GstLedgerHelper.GetRoundOffLedger(null),2,GstCandidates.LoadThirdCandidates(null));
            // Placed at x = 620, to the right of the 300-pixel-wide combos that end at x = 510.
            var importButton=CreateButton(StringTable.alv(), new Point(620, 48), OnImportClicked, FormStyler.ButtonColor);importButton.Width=160;gstPanel.Controls.Add(importButton);
            _wagesPanel = FormStyler.CreateCardPanel(StringTable.alW(), 920, 300);
            _wagesEnabledCheck=new CheckBox{Text=StringTable.alw(),Location=new Point(24,48),AutoSize=true,ForeColor=FormStyler.TextColor,Font=FormStyler.BodyFont,Checked=WageSettings.IsWagesEnabled(null)};_wagesEnabledCheck.CheckedChanged+=OnWagesEnabledChanged;_wagesPanel.Controls.Add(_wagesEnabledCheck);
            // Marks how many controls the wages card holds once the enable checkbox is in it.
            // Every control added after this point is collected at the loop below, so the toggle
            // only hides the rows and never the checkbox itself.
            int rh = _wagesPanel.Controls.Count;
            _thtBand1 = AddNumber(_wagesPanel, StringTable.alX(), GetDecimal(StringTable.aKJ(), 3), 1);
            _thtBand2 = AddNumber(_wagesPanel, StringTable.alx(), GetDecimal(StringTable.aKj(), 6), 2);
            _thtMinAmount = AddNumber(_wagesPanel, StringTable.alY(), GetDecimal(StringTable.aKK(), 1), 3);
            // Both wage combos share one static group list and are registered in
            // _watchOwnerCombos. ReloadSettings tells them apart by reference: the first reloads
            // from key XI, every other one from key XJ.
            _cmbWageAccount=AddGroupCombo(_wagesPanel,StringTable.aly(),WageAccounts.FindWageName(StringTable.XI(),StringTable.DecodedString35(),null),4,_wageAccountGroups);
            _cmbWagePayAccount=AddGroupCombo(_wagesPanel,StringTable.alZ(),WageAccounts.FindWageName(StringTable.XJ(),StringTable.DecodedString35(),null),5,_wageAccountGroups);
            _wagesPanel.Controls.Add(new Label{Text=StringTable.alz(),Location=new Point(24,244),Width=560,ForeColor=FormStyler.DisabledTextColor,Font=FormStyler.CaptionFont});
            for (int hw = rh; hw < _wagesPanel.Controls.Count; hw++) _wagesUiControls.Add(_wagesPanel.Controls[hw]);
            // Applies the loaded checkbox state: it hides the rows and shrinks the card when wages
            // are off.
            UpdateWagesPanel();
            var togglePanel = FormStyler.CreateCardPanel(StringTable.aMA(), 920, 150);
            _watchFolderCheck=new CheckBox{Text=StringTable.aMa(), Location=new Point(24,48), AutoSize=true, ForeColor=FormStyler.TextColor, Font=FormStyler.BodyFont, Checked=AutoSyncScheduler.Enabled};
            togglePanel.Controls.Add(_watchFolderCheck);
            togglePanel.Controls.Add(new Label{Text=StringTable.aMB(),Location=new Point(24,80),Size=new Size(860,44),ForeColor=FormStyler.DisabledTextColor,Font=FormStyler.CaptionFont});
            var saveButton=FormStyler.CreateSecondaryButton(StringTable.aMb(),OnSaveClicked);
            saveButton.Width=180;saveButton.Height=40;saveButton.Margin=new Padding(8,16,8,16);
            var mcpPanel=FormStyler.CreateCardPanel(StringTable.aMC(), 920, 172);
            _mcpStatusLabel=new Label{AutoSize=false,Width=860,Height=44,Location=new Point(24,48),ForeColor=FormStyler.SubtextColor,Font=FormStyler.CaptionFont};
            mcpPanel.Controls.Add(_mcpStatusLabel);
            _btnMcpSetup=CreateButton(StringTable.aMc(),new Point(24,106),OnMcpSetupClicked,FormStyler.ButtonColor);
            mcpPanel.Controls.Add(_btnMcpSetup);
            _btnMcpRemove=CreateButton(StringTable.aMD(),new Point(230,106),OnMcpRemoveClicked,FormStyler.TextColor);
            mcpPanel.Controls.Add(_btnMcpRemove);
            UpdateMcpStatus();
            // Each time the panel is shown, values that can change outside this screen are re-read
            // and a new baseline is taken. Edits left unsaved when the panel was last hidden
            // therefore stop counting as changes.
            VisibleChanged+=(s,e)=>
            {
                if(!Visible)return;
                UpdateMcpStatus();
                _txtCp.Text=SecureSettings.LoadPrimaryValue();
                _watchFolderCheck.Checked=AutoSyncScheduler.Enabled;
                CaptureOriginalValues();
            };
            // Kept so EnumerateValueControls can skip this card whether or not it is added to the
            // layout.
            _mcpPanel=mcpPanel;
            flow.Controls.Add(servicePanel);
            flow.Controls.Add(ledgerPanel);
            flow.Controls.Add(gstPanel);
            flow.Controls.Add(voucherPanel);
            // The card is added only when PlatformInfo.AlwaysFalse() returns true. Its status and
            // buttons are still kept up to date either way.
            if (PlatformInfo.AlwaysFalse()) flow.Controls.Add(mcpPanel);
            flow.Controls.Add(_wagesPanel);
            flow.Controls.Add(togglePanel);
            flow.Controls.Add(saveButton);
            scroll.Controls.Add(flow);
            // WinForms resolves docking from the last-added control back, so the header is laid
            // out before the fill-docked scroll panel claims the space left over.
            Controls.Add(scroll); Controls.Add(header);
            // The focus sink sits at the panel's origin and takes focus away from editors; see
            // ActivateKeyboardTarget.
            _activationCatcher = new FocusSink();
            Controls.Add(_activationCatcher);
            MouseDown += OnMouseDownActivate;
            // These run last so that every control exists. SetupFocusDialogs must see the finished
            // tree. The baseline must record the loaded values so a freshly opened panel reports
            // no changes.
            SetupFocusDialogs(this);CaptureOriginalValues();SetupEnterNavigation(this);
        }

        /// <summary>
        /// Recursively adds the defocus handler to labels, panels and other non-input controls.
        /// Input controls are skipped and not descended into, so clicking an editor or button still
        /// focuses it normally.
        /// </summary>
        private void SetupFocusDialogs(Control parent)
        {
            foreach(Control c in parent.Controls)
            {
                if (!(c is TextBoxBase) && !(c is NumericUpDown) && !(c is ComboBox) && !(c is ButtonBase) && !(c is ListControl))
                {
                    c.MouseDown+=OnChildMouseDown;
                    SetupFocusDialogs(c);
                }
            }
        }

        /// <summary>
        /// Unlike SetupFocusDialogs, this recursion descends into every control, including the
        /// inputs. Each text box or numeric editor at any depth gets the Enter handler.
        /// </summary>
        private void SetupEnterNavigation(Control parent)
        {
            foreach(Control c in parent.Controls)
            {
                if(c is TextBoxBase || c is NumericUpDown)
                {
                    c.KeyDown+=OnEnterKeyDown;
                }
                SetupEnterNavigation(c);
            }
        }

        /// <summary>
        /// Focus is moved only when an editor is active. The editor then loses focus and validates,
        /// so typed text is committed, for example a NumericUpDown's typed number becoming its
        /// Value.
        /// </summary>
        private void ActivateKeyboardTarget()
        {
            if((ActiveControl is TextBoxBase || ActiveControl is NumericUpDown || ActiveControl is ComboBox)) _activationCatcher?.Focus();
        }

        /// <summary>
        /// Blank or whitespace-only text, and a null combo, leave the stored ledger name unchanged
        /// rather than clearing it.
        /// </summary>
        private static void SaveLedgerName(string key, ComboBox combo)
        {
            string text=combo?.Text??StringTable.DecodedString35();
            var name=text.Trim();
            if(name.Length>0) GstLedgerHelper.SetLedgerName(key,name,null);
        }

        /// <summary>
        /// Rebuilds a list combo's items from GstCandidates.AddCandidate(cs, csv), where csv is the
        /// value to select. An existing autocomplete source list is cleared and refilled in place;
        /// the autocomplete callback reads the dictionary entry each time, so it sees the new
        /// items. The trimmed value is selected if found. Otherwise the first item is selected, or
        /// nothing when the list is empty.
        /// </summary>
        private void RefillListCombo(ComboBox c, List<string> cs, string csv)
        {
            if(c==null) return;
            var merged=GstCandidates.AddCandidate(cs,csv);if(_comboSourceValues.TryGetValue(c,out var s)) {s.Clear();s.AddRange(merged);} else _comboSourceValues[c]=new List<string>(merged);
            c.Items.Clear();foreach(var x in GstCandidates.AddCandidate(cs,csv))c.Items.Add(x);
            int i=string.IsNullOrWhiteSpace(csv)?-1:c.Items.IndexOf(csv.Trim());if(i<0&&c.Items.Count>0)i=0;c.SelectedIndex=i;
        }

        /// <summary>
        /// Adds a label and an editable combo at row y, seeded from the candidate list merged with
        /// v. Its item strings become the autocomplete source held in _comboSourceValues. The
        /// selection rule matches RefillListCombo: for example, if v is blank and there are three
        /// items, item 0 is selected.
        /// </summary>
        private ComboBox AddListCombo(Control h, string l, string v, int y, List<string> cs)
        {
            int top=48+y*32;h.Controls.Add(new Label{Text=l,Location=new Point(24,top+4),Width=180,ForeColor=FormStyler.SubtextColor,Font=FormStyler.CaptionFont});
            var cb=new ComboBox{Location=new Point(210,top),Width=300,Font=FormStyler.BodyFont,DropDownStyle=ComboBoxStyle.DropDown};
            foreach(var s in GstCandidates.AddCandidate(cs,v))cb.Items.Add(s);
            int i=string.IsNullOrWhiteSpace(v)?-1:cb.Items.IndexOf(v.Trim());if(i<0&&cb.Items.Count>0)i=0;cb.SelectedIndex=i;
            var values=cb.Items.Cast<object>().Select(o=>o.ToString()).ToList();_comboSourceValues[cb]=values;ComboBoxAutoComplete.Attach(cb,()=>_comboSourceValues[cb]);h.Controls.Add(cb);return cb;
        }

        /// <summary>
        /// Adds a label and a combo whose items are the ledgers in the given groups. Autocomplete
        /// asks GetGroupItems for a fresh list on each use. While the combo has focus its text
        /// keeps the normal colour; when it loses focus or is validated, UpdateComboColor rechecks
        /// the text against the known names.
        /// </summary>
        private ComboBox AddGroupCombo(Control h, string l, string v, int y, params string[] groups)
        {
            int top=48+y*32;h.Controls.Add(new Label{Text=l,Location=new Point(24,top+4),Width=180,ForeColor=FormStyler.SubtextColor,Font=FormStyler.CaptionFont});
            var cb=new ComboBox{Location=new Point(210,top),Width=300,Font=FormStyler.BodyFont,DropDownStyle=ComboBoxStyle.DropDown};
            _watchOwnerCombos.Add((cb,groups));RefillGroupCombo(cb,groups,v??StringTable.DecodedString35());ComboBoxAutoComplete.Attach(cb,()=>GetGroupItems(cb,groups));
            EventHandler refreshColor=(s,e)=>{if(cb.Focused)cb.ForeColor=FormStyler.TextColor;else UpdateComboColor(cb);};
            cb.TextChanged+=refreshColor;cb.SelectedIndexChanged+=refreshColor;
            cb.Enter+=(s,e)=>cb.ForeColor=FormStyler.TextColor;cb.Validated+=(s,e)=>UpdateComboColor(cb);h.Controls.Add(cb);return cb;
        }

        /// <summary>
        /// Empty text counts as valid. Group combos are checked against the case-insensitive set
        /// built from the database query; other combos are checked against their items, ignoring
        /// case. An unknown name gets the warning colour and a tooltip, and a valid one clears the
        /// tooltip.
        /// </summary>
        private static void UpdateComboColor(ComboBox cb)
        {
            // For a group combo, a stored name that RefillGroupCombo inserted because the query no
            // longer returns it is in the items but not in the set, so it is still flagged.
            string t=(cb.Text??StringTable.DecodedString35()).Trim();bool ok=t.Length==0||(_comboItemUpper.TryGetValue(cb,out var u)?u.Contains(t):cb.Items.Cast<object>().Any(o=>string.Equals(o?.ToString(),t,StringComparison.OrdinalIgnoreCase)));
            cb.ForeColor=ok?FormStyler.TextColor:FormStyler.WarningColor;_comboToolTip.SetToolTip(cb,ok?StringTable.DecodedString35():StringTable.aMd());
        }

        /// <summary>
        /// If the query throws, the list is empty instead. The selected item, when non-blank and
        /// not already present (ignoring case), goes first, so autocomplete always offers the
        /// current choice.
        /// </summary>
        private static List<string> GetGroupItems(ComboBox cb,string[] groups)
        {
            var result=new List<string>();try{result=LedgerQueries.GetLedgersInGroups(LocalDatabase.ReadValue(StringTable.DecodedString16())??StringTable.DecodedString35(),groups);}catch{}
            var currentText=(cb?.SelectedItem?.ToString()??StringTable.DecodedString35()).Trim();
            if(currentText.Length>0&&!result.Any(item=>string.Equals(item,currentText,StringComparison.OrdinalIgnoreCase)))result.Insert(0,currentText);
            return result;
        }

        /// <summary>
        /// Refills a group combo from the database query, keeping the query results as the set used
        /// to check typed names. A non-blank current value missing from the results is inserted at
        /// index 0 and selected.
        /// </summary>
        private static void RefillGroupCombo(ComboBox cb, string[] groups, string current)
        {
            cb.Items.Clear();var values=new List<string>();try{values=LedgerQueries.GetLedgersInGroups(LocalDatabase.ReadValue(StringTable.DecodedString16())??StringTable.DecodedString35(),groups);}catch{}foreach(var v in values)cb.Items.Add(v);_comboItemUpper[cb]=new HashSet<string>(values,StringComparer.OrdinalIgnoreCase);current=(current??StringTable.DecodedString35()).Trim();if(current.Length>0&&!cb.Items.Contains(current))cb.Items.Insert(0,current);int i=current.Length>0?cb.Items.IndexOf(current):-1;
            // Only the combo bound to CashLedger.LedgerSources falls back to the first ledger when
            // nothing matches. The wage combos are left with no selection and blank text.
            if(i<0&&cb.Items.Count>0&&groups!=null&&groups.SequenceEqual(CashLedger.LedgerSources))i=0;
            cb.SelectedIndex=i;if(i<0)cb.Text=StringTable.DecodedString35();UpdateComboColor(cb);
        }

        /// <summary>
        /// Re-reads every value from storage into the editors, then takes a new baseline, so the
        /// reloaded state counts as unchanged.
        /// </summary>
        public void ReloadSettings(){
            UpdateLicenseStatus();
            foreach(var item in _watchOwnerCombos){var cb=item.Combo;var gs=item.Groups;if(cb==_cmbTimeZone)RefillGroupCombo(cb,gs,CashLedger.GetPrimaryLedger(null));else{string key=cb==_cmbWageAccount?StringTable.XI():StringTable.XJ();RefillGroupCombo(cb,gs,WageAccounts.FindWageName(key,StringTable.DecodedString35(),null));}}
            RefillListCombo(_accountOwnerCombo,GstCandidates.LoadFirstCandidates(null),GstLedgerHelper.GetCgstLedger(null));RefillListCombo(_assetOwnerCombo,GstCandidates.LoadSecondCandidates(null),GstLedgerHelper.GetSgstLedger(null));RefillListCombo(_liabilityOwnerCombo,GstCandidates.LoadThirdCandidates(null),GstLedgerHelper.GetRoundOffLedger(null));
            // Each voucher combo is refilled from the voucher names for the current database path,
            // selecting the name resolved for its kind.
            foreach(var pair in _pdfMappingCombos){var key=pair.Kind;var cb=pair.Combo;string csv=LocalDatabase.ReadValue(StringTable.DecodedString16())??StringTable.DecodedString35();RefillListCombo(cb,VoucherLookup.ListVoucherNames(csv,key),VoucherLookup.ResolveVoucherName(VoucherDialog.KindDisplayName(key),key,csv));}
            _txtDefaultGroup.Text=LedgerQueries.ResolveDefaultGroup(null);LoadNumber(_nudVat,StringTable.DecodedString8(),49000);LoadNumber(_nudCeiling,StringTable.Wa(),2500);LoadNumber(_nudRateBefore,StringTable.TV(),1);LoadNumber(_nudRateOnward,StringTable.Tv(),2);LoadNumber(_nudDocRetry,StringTable.Wk(),50);LoadNumber(_thtBand1,StringTable.aKJ(),3);LoadNumber(_thtBand2,StringTable.aKj(),6);LoadNumber(_thtMinAmount,StringTable.aKK(),1);
            // Setting the wages checkbox would otherwise run OnWagesEnabledChanged. Suppressing it
            // defers the panel layout to the single UpdateWagesPanel call below.
            _suppressDirtyEvents=true;
            try{_wagesEnabledCheck.Checked=WageSettings.IsWagesEnabled(null);_chkCod.Checked=BillAllocator2.IsTraceEnabled(null);}
            finally{_suppressDirtyEvents=false;}
            UpdateWagesPanel();CaptureOriginalValues();
        }

        /// <summary>
        /// A missing executable takes priority and is shown in the danger colour; unready storage
        /// is checked next. Setup is enabled only when the executable exists. Remove is shown and
        /// enabled when the install state is Registered or Unregistered, or when IsRegistered
        /// reports true.
        /// </summary>
        private void UpdateMcpStatus()
        {
            bool m=McpInstaller.IsStorageReady;bool p=McpInstaller.ExecutableExists;if(!p){_mcpStatusLabel.Text=StringTable.GetString987();_mcpStatusLabel.ForeColor=FormStyler.DangerColor;}else if(!m){_mcpStatusLabel.Text=StringTable.aME();_mcpStatusLabel.ForeColor=FormStyler.SubtextColor;}else{_mcpStatusLabel.Text=StringTable.aMe();_mcpStatusLabel.ForeColor=FormStyler.SubtextColor;}
            _btnMcpSetup.Enabled=p;
            var status=McpInstaller.GetStatus();
            bool canRemove=status==McpInstaller.InstallState.Registered||status==McpInstaller.InstallState.Unregistered||McpInstaller.IsRegistered();
            _btnMcpRemove.Visible=canRemove;_btnMcpRemove.Enabled=canRemove;
        }

        /// <summary>
        /// Does nothing until the wages card exists. It shows or hides the collected rows and
        /// switches the card between its expanded and collapsed heights.
        /// </summary>
        private void UpdateWagesPanel(){
            if(_wagesPanel==null)return;bool visible=_wagesEnabledCheck.Checked;
            foreach(var c in _wagesUiControls)c.Visible=visible;
            _wagesPanel.Height=visible?ExpandedPanelHeight:CollapsedPanelHeight;_wagesPanel.Invalidate();
        }

        /// <summary>
        /// Clamps the stored value into the control's own Minimum..Maximum, because setting Value
        /// outside that range would throw.
        /// </summary>
        private void LoadNumber(NumericUpDown n, string v, decimal d)
        {
            if(n==null)return;decimal x=SettingsStore.GetDecimalSetting(v,d,null);n.Value=Math.Min(n.Maximum,Math.Max(n.Minimum,x));
        }

        private TextBox AddTextBox(Control h, string l, string v, int y)
        {
            // The label is stored in the text box's Tag.
            int top=48+y*32;var lb=new Label{Text=l,Location=new Point(24,top+4),Width=180,ForeColor=FormStyler.SubtextColor,Font=FormStyler.CaptionFont};h.Controls.Add(lb);var t=new TextBox{Text=v,Location=new Point(210,top),Width=300,Font=FormStyler.BodyFont,Tag=lb};h.Controls.Add(t);return t;
        }

        private NumericUpDown AddNumber(Control h, string l, decimal v, int y)
        {
            int top=48+y*32;h.Controls.Add(new Label{Text=l,Location=new Point(24,top+4),Width=180,ForeColor=FormStyler.SubtextColor,Font=FormStyler.CaptionFont});
            var n=new NumericUpDown{DecimalPlaces=2,Maximum=100000000,Value=Math.Min(100000000,Math.Max(0,v)),Location=new Point(210,top),Width=160,Font=FormStyler.BodyFont};h.Controls.Add(n);return n;
        }

        private void UpdateLicenseStatus()
        {
            // The day count is the whole-day difference between the expiry date and today. Warning
            // starts at 30 days or fewer and includes negative counts. For example, expiry 12 days
            // ahead gives 12, so the label gets the countdown text with 12 and the suffix used for
            // counts other than 1.
            if(_lastBackupLabel==null)return;string text=LicenseInfo.GetStatusText();DateTime? expiry=LicenseInfo.GetExpiryDate();int? daysLeft=expiry.HasValue?(int?)(expiry.Value-DateTime.Today).Days:null;bool tooClose=daysLeft.HasValue&&daysLeft.Value<=30;
            if(tooClose)text=text+(daysLeft.Value<0?StringTable.aMF():StringTable.aEw()+daysLeft+StringTable.aCp()+(daysLeft.GetValueOrDefault()==1?StringTable.DecodedString35():StringTable.DecodedString50())+StringTable.aMf());
            var state=LicenseInfo.GetTrialStatus();_lastBackupLabel.Text=text;
            // An active trial overrides the expiry colouring: danger when one day or less remains,
            // warning otherwise.
            _lastBackupLabel.ForeColor=state.IsActive?(state.Remaining<=TimeSpan.FromDays(1)?FormStyler.DangerColor:FormStyler.WarningColor):tooClose?FormStyler.WarningColor:FormStyler.SubtextColor;
            // The button's caption depends on whether a license key is stored. Its colour follows
            // the same 30-day warning.
            if(_btnBackupNow!=null){bool backupFolder=!string.IsNullOrEmpty(LicenseInfo.GetLicenseKey());_btnBackupNow.Text=backupFolder?StringTable.alo():StringTable.aMG();_btnBackupNow.BackColor=tooClose?FormStyler.WarningColor:FormStyler.AccentColor;}
        }

        private Button CreateButton(string t, Point p, EventHandler h, Color c)
        {
            // Every action button is 136 by 32, flat and borderless with white text, and has the
            // given click handler attached.
            var b=new Button{Text=t,Location=p,Width=136,Height=32,FlatStyle=FlatStyle.Flat,BackColor=c,ForeColor=System.Drawing.Color.White,Font=FormStyler.ButtonFont,Cursor=Cursors.Hand};b.FlatAppearance.BorderSize=0;b.Click+=h;return b;
        }

        private void SaveWithNotice()
        {
            SaveSettings(true);
        }

        /// <summary>
        /// Writes every editor back to storage, then makes the saved state the new baseline. The
        /// confirmation dialog is shown only when v is true; ConfirmClose passes false. The three
        /// checkbox settings are written only when they differ from the stored value.
        /// </summary>
        public void SaveSettings(bool v)
        {
            if(_wagesEnabledCheck!=null&&_wagesEnabledCheck.Checked!=WageSettings.IsWagesEnabled(null))WageSettings.SetWagesEnabled(_wagesEnabledCheck.Checked,null);
            if(_chkCod!=null&&_chkCod.Checked!=BillAllocator2.IsTraceEnabled(null))BillAllocator2.SetTraceEnabled(_chkCod.Checked,null);
            if(_watchFolderCheck!=null&&_watchFolderCheck.Checked!=AutoSyncScheduler.Enabled)AutoSyncScheduler.Enabled=_watchFolderCheck.Checked;
            // The service value is saved and then read back into ServiceGateway.ServiceUrl, so the
            // gateway uses whatever the store returns. Numbers are written with the invariant
            // culture so the decimal separator does not depend on the user's locale.
            SecureSettings.SavePrimaryValue(_txtCp.Text.Trim());ServiceGateway.ServiceUrl=SecureSettings.LoadPrimaryValue();SaveSetting(StringTable.DecodedString8(),_nudVat.Value.ToString(CultureInfo.InvariantCulture));SaveSetting(StringTable.Wa(),_nudCeiling.Value.ToString(CultureInfo.InvariantCulture));
            if(_cmbTimeZone!=null)CashLedger.SetLedger(_cmbTimeZone.Text,null);
            SaveLedgerName(StringTable.qJ(),_accountOwnerCombo);SaveLedgerName(StringTable.qj(),_assetOwnerCombo);SaveLedgerName(StringTable.qK(),_liabilityOwnerCombo);
            // A voucher mapping is written only if the combo changed since the baseline or a
            // mapping is already stored for the kind. Even then, the chosen name must match,
            // ignoring case, a voucher listed for the database. Typed names that match none leave
            // the stored mapping unchanged.
            foreach(var pair in _pdfMappingCombos){string k=pair.Kind;ComboBox c=pair.Combo;string cp=LocalDatabase.ReadValue(StringTable.DecodedString16())??StringTable.DecodedString35();string dk=VoucherDialog.KindDisplayName(k);string chosen=(c.Text??StringTable.DecodedString35()).Trim();string oldValue;bool meaningfulChange=_comboDirty==null||!_comboDirty.TryGetValue(c,out oldValue)||oldValue!=GetControlValue(c);bool protectExisting=SettingsStore.GetSetting(dk,StringTable.DecodedString35(),cp).Trim().Length>0;if(meaningfulChange||protectExisting){if(VoucherLookup.ListVoucherNames(cp,k).Exists(n=>n.Equals(chosen,StringComparison.OrdinalIgnoreCase)))SettingsStore.SetSetting(dk,chosen,cp);}}
            // The aggregate name is read from a key built from the database path, falling back to
            // a second key, with placeholders decoded.
            string ctag=_txtDefaultGroup.Text.Trim();string cpk=LocalDatabase.ReadValue(StringTable.DecodedString16())??StringTable.DecodedString35();string aggregateName=TextHelper.DecodePlaceholders(LocalDatabase.ReadValue(StringTable.aMg()+cpk.Trim())??LocalDatabase.ReadValue(StringTable.DecodedString169())??StringTable.DecodedString35()).Trim();
            // Blank text, or text equal to the aggregate name ignoring case, is saved as an empty
            // preferred group instead of the literal name.
            if(ctag.Length==0||string.Equals(ctag,aggregateName,StringComparison.OrdinalIgnoreCase))LedgerQueries.SavePreferredGroup(StringTable.DecodedString35(),cpk);else LedgerQueries.SavePreferredGroup(ctag,cpk);
            // The doc-retry value is formatted with the format string StringTable.nL(), unlike the
            // other numbers.
            SaveSetting(StringTable.TV(),_nudRateBefore.Value.ToString(CultureInfo.InvariantCulture));SaveSetting(StringTable.Tv(),_nudRateOnward.Value.ToString(CultureInfo.InvariantCulture));SaveSetting(StringTable.Wk(),_nudDocRetry.Value.ToString(StringTable.nL(),CultureInfo.InvariantCulture));SaveSetting(StringTable.aKJ(),_thtBand1.Value.ToString(CultureInfo.InvariantCulture));SaveSetting(StringTable.aKj(),_thtBand2.Value.ToString(CultureInfo.InvariantCulture));SaveSetting(StringTable.aKK(),_thtMinAmount.Value.ToString(CultureInfo.InvariantCulture));
            WageAccounts.StoreWageName(StringTable.XI(),_cmbWageAccount.Text.Trim(),null);WageAccounts.StoreWageName(StringTable.XJ(),_cmbWagePayAccount.Text.Trim(),null);CaptureOriginalValues();
            if(v)FormStyler.ShowMessageDialog(StringTable.aMH(),StringTable.aMh(),true,false);
        }

        /// <summary>
        /// Walks the control tree depth-first with an explicit stack and yields only checkboxes,
        /// numeric editors, combos and text boxes. It does not descend into those controls, so
        /// their internal child controls are not tracked separately. The card at _mcpPanel and
        /// everything in it are skipped.
        /// </summary>
        private IEnumerable<Control> EnumerateValueControls()
        {
            var pending=new Stack<Control>();
            pending.Push(this);
            while(pending.Count>0)
            {
                Control c=pending.Pop();
                if(_mcpPanel!=null&&c==_mcpPanel) continue;
                if(c is CheckBox||c is NumericUpDown||c is ComboBox||c is TextBoxBase)
                {
                    yield return c;
                    continue;
                }
                foreach(Control child in c.Controls) pending.Push(child);
            }
        }

        /// <summary>
        /// Trimming means whitespace-only edits do not count as changes. A checkbox maps to one of
        /// two fixed strings.
        /// </summary>
        private static string GetControlValue(Control cb)
        {
            if(cb is CheckBox chk) return chk.Checked ? StringTable.sg() : StringTable.nL();
            return (cb.Text ?? StringTable.DecodedString35()).Trim();
        }

        public void CaptureOriginalValues()
        {
            // Replaces the whole baseline with the current value of every tracked control.
            _comboDirty=EnumerateValueControls().ToDictionary(c=>c,GetControlValue);
        }

        /// <summary>
        /// Reports false until a baseline exists. After that, any tracked control missing from the
        /// baseline, or whose value differs from it, counts as a change.
        /// </summary>
        public bool HasUnsavedChanges{get{return _comboDirty!=null&&EnumerateValueControls().Any(c=>IsChanged(c));}}

        /// <summary>
        /// ReloadSettings already takes a baseline. The two values it does not re-read are reset
        /// afterwards, so the baseline is taken again to include them.
        /// </summary>
        public void RevertChanges()
        {
            _suppressDirtyEvents=true;
            try{ReloadSettings();_txtCp.Text=SecureSettings.LoadPrimaryValue();if(_watchFolderCheck!=null)_watchFolderCheck.Checked=AutoSyncScheduler.Enabled;}
            finally{_suppressDirtyEvents=false;}UpdateWagesPanel();
            CaptureOriginalValues();
        }

        /// <summary>
        /// Validate commits the focused editor's pending text before changes are checked. Returns
        /// false only on Cancel, which keeps the panel open. Yes saves without a notice, No reverts
        /// to stored values, and both return true.
        /// </summary>
        public bool ConfirmClose(IWin32Window owner)
        {
            Validate();
            if(!HasUnsavedChanges)return true;
            var answer=MessageBox.Show(owner,StringTable.aMI(),StringTable.aMi(),MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1);
            if(answer==DialogResult.Cancel)return false;
            if(answer==DialogResult.Yes)SaveSettings(false);
            else RevertChanges();
            return true;
        }

        private decimal GetDecimal(string n, decimal d) {return SettingsStore.GetDecimalSetting(n,d,null);}

        private void SaveSetting(string key, string value) {SettingsStore.SetSetting(key,value,null);}

        /// <summary>
        /// The main form's expiry bar is refreshed only when the activation dialog returns true.
        /// The label here is refreshed either way.
        /// </summary>
        private void OnActivateClicked(object s, EventArgs e)
        {
            if(ActivationForm.ShowActivationDialog(FindForm())) (FindForm() as MainForm)?.UpdateExpiryBar();
            UpdateLicenseStatus();
        }

        private void OnRefreshLicenseClicked(object s, EventArgs e)
        {
            LicenseInfo.Refresh();(FindForm() as MainForm)?.UpdateExpiryBar();UpdateLicenseStatus();
        }

        /// <summary>
        /// Saves just the service value. Only that box's baseline entry is updated, so other
        /// unsaved edits still count as changes.
        /// </summary>
        private void OnSaveServiceUrlClicked(object s,EventArgs e)
        {
            SecureSettings.SavePrimaryValue(_txtCp.Text.Trim());
            ServiceGateway.ServiceUrl=SecureSettings.LoadPrimaryValue();
            if(_comboDirty!=null) _comboDirty[_txtCp]=GetControlValue(_txtCp);
            FormStyler.ShowMessageDialog(StringTable.aMK(),StringTable.aMk(),true,false);
        }

        /// <summary>
        /// Imports ledger names from the feed for the current database path and fills the three GST
        /// combos. A blank path or a disabled import result stops with a message. Any exception is
        /// shown in an error box and nothing further is done.
        /// </summary>
        private void OnImportClicked(object s,EventArgs e)
        {
            string csv=LocalDatabase.ReadValue(StringTable.DecodedString16());
            if(string.IsNullOrWhiteSpace(csv)){MessageBox.Show(StringTable.aML(),StringTable.aen(),MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            try
            {
                var inf=Allocation.FeedImporter.Import(csv);if(!inf.IsEnabled){MessageBox.Show(StringTable.aMl()+inf.SourceFile,StringTable.CachedString582(),MessageBoxButtons.OK,MessageBoxIcon.Error);return;}
                // The choice dialog opens when any of the three lists has more than one entry. An
                // empty list is replaced by a one-item list holding the importer's single value. A
                // non-blank pick replaces the default value.
                bool multiple=inf.IncludedLedgers.Count>1||inf.ExcludedLedgers.Count>1||inf.IncludedTaxCodes.Count>1;
                string acc=inf.SheetName,ast=inf.DateColumn,lia=inf.AmountColumn;
                if(multiple){var picked=SelectionDialog.Show(this,inf.IncludedLedgers.Count>0?inf.IncludedLedgers:new List<string>{inf.SheetName??StringTable.DecodedString35()},inf.ExcludedLedgers.Count>0?inf.ExcludedLedgers:new List<string>{inf.DateColumn??StringTable.DecodedString35()},inf.IncludedTaxCodes.Count>0?inf.IncludedTaxCodes:new List<string>{inf.AmountColumn??StringTable.DecodedString35()},acc,ast,lia);if(!string.IsNullOrWhiteSpace(picked.Item1))acc=picked.Item1;if(!string.IsNullOrWhiteSpace(picked.Item2))ast=picked.Item2;if(!string.IsNullOrWhiteSpace(picked.Item3))lia=picked.Item3;}
                if(!string.IsNullOrWhiteSpace(acc))_accountOwnerCombo.Text=acc;if(!string.IsNullOrWhiteSpace(ast))_assetOwnerCombo.Text=ast;if(!string.IsNullOrWhiteSpace(lia))_liabilityOwnerCombo.Text=lia;
                string tag=TextHelper.DecodePlaceholders(inf.CurrencyCode??StringTable.DecodedString35()).Trim(),toast=StringTable.DecodedString35();
                // With a currency code, it becomes the saved default group. If a different
                // preferred group is stored, the user is asked, and No clears that preference.
                if(tag.Length>0)
                {
                    LedgerQueries.SaveDefaultGroup(tag,csv);
                    string als=LedgerQueries.GetPreferredGroup(csv);
                    if(als.Length>0&&!string.Equals(als,tag,StringComparison.OrdinalIgnoreCase))
                    {
                        string question=StringTable.aJG()+tag+StringTable.aJg()+StringTable.CachedString370()+als+StringTable.aJH()+StringTable.aJh()+als+StringTable.aJI()+StringTable.aJi()+tag+StringTable.aJJ();
                        if(MessageBox.Show(question,StringTable.aJj(),MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.No)LedgerQueries.SavePreferredGroup(StringTable.DecodedString35(),csv);
                    }
                    RefillListCombo(_accountOwnerCombo,GstCandidates.LoadFirstCandidates(null),GstLedgerHelper.GetCgstLedger(null));RefillListCombo(_assetOwnerCombo,GstCandidates.LoadSecondCandidates(null),GstLedgerHelper.GetSgstLedger(null));RefillListCombo(_liabilityOwnerCombo,GstCandidates.LoadThirdCandidates(null),GstLedgerHelper.GetRoundOffLedger(null));
                    _txtDefaultGroup.Text=LedgerQueries.ResolveDefaultGroup(null);toast=StringTable.aJq()+_txtDefaultGroup.Text;
                }
                // This refill runs last, so the combos end with the importer's lists, each with
                // its chosen value merged in and selected, whatever the candidate refill above
                // loaded.
                RefillListCombo(_accountOwnerCombo,inf.IncludedLedgers,acc);RefillListCombo(_assetOwnerCombo,inf.ExcludedLedgers,ast);RefillListCombo(_liabilityOwnerCombo,inf.IncludedTaxCodes,lia);
                string title=StringTable.aMM();
                string msg=StringTable.aMm()+acc+StringTable.aMN()+ast+StringTable.aMn()+lia+toast;FormStyler.ShowMessageDialog(title,msg+StringTable.aMO(),true,false);
            }
            catch(Exception ex){MessageBox.Show(StringTable.aMo()+ex.Message,StringTable.CachedString582(),MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }

        /// <summary>
        /// Skipped while settings are loaded in bulk; the caller lays out the panel once
        /// afterwards.
        /// </summary>
        private void OnWagesEnabledChanged(object s,EventArgs e) {if(!_suppressDirtyEvents)UpdateWagesPanel();}
        private void OnSaveClicked(object s,EventArgs e) {SaveWithNotice();}
        private void OnMcpSetupClicked(object s,EventArgs e){bool ok=McpInstaller.TryLaunchSetup(out string m);FormStyler.ShowMessageDialog(ok?StringTable.aMp():StringTable.aMP(),m,ok,false);UpdateMcpStatus();}

        private void OnMcpRemoveClicked(object s,EventArgs e)
        {
            bool ok=McpInstaller.TryUnregister(out string m);
            FormStyler.ShowMessageDialog(ok?StringTable.aMq():StringTable.aMQ(),m,ok,false);
            UpdateMcpStatus();
        }

        private void OnMouseDownActivate(object s,MouseEventArgs e) {ActivateKeyboardTarget();}
        private void OnChildMouseDown(object s,MouseEventArgs e) {ActivateKeyboardTarget();}
        /// <summary>
        /// Enter is swallowed so it neither beeps nor reaches the editor. Moving focus to the sink
        /// commits the edited value.
        /// </summary>
        private void OnEnterKeyDown(object s,KeyEventArgs e){if(e.KeyCode!=Keys.Enter)return;e.Handled=e.SuppressKeyPress=true;ActivateKeyboardTarget();}

        /// <summary>
        /// A control with no baseline entry counts as changed.
        /// </summary>
        private bool IsChanged(Control c)
        {
            string x;return !_comboDirty.TryGetValue(c,out x)||x!=GetControlValue(c);
        }

        private readonly TextBox _txtCp;
        private readonly NumericUpDown _nudVat;
        private readonly NumericUpDown _nudCeiling;
        private readonly TextBox _txtDefaultGroup;
        private readonly NumericUpDown _nudRateBefore;
        private readonly NumericUpDown _nudRateOnward;
        private readonly NumericUpDown _thtBand1;
        private readonly NumericUpDown _thtBand2;
        private readonly NumericUpDown _thtMinAmount;
        private readonly ComboBox _cmbWageAccount, _cmbWagePayAccount;
        private readonly CheckBox _wagesEnabledCheck;
        private readonly Panel _wagesPanel;
        private bool _suppressDirtyEvents;
        private CheckBox _chkCod;
        private NumericUpDown _nudDocRetry;
        private CheckBox _watchFolderCheck;
        private Control _mcpPanel;
        /// <summary>
        /// The baseline of trimmed values, keyed by control; it stays null until the constructor
        /// captures the first one.
        /// </summary>
        private Dictionary<Control, string> _comboDirty;

        /// <summary>
        /// The expanded height equals the wages card's initial height; the collapsed height leaves
        /// room for the title and the enable checkbox.
        /// </summary>
        private const int ExpandedPanelHeight = 300, CollapsedPanelHeight = 96;

        private readonly Label _lastBackupLabel;
        private readonly Button _btnBackupNow;
        private readonly FocusSink _activationCatcher;
        private ComboBox _cmbTimeZone;
        private ComboBox _accountOwnerCombo, _assetOwnerCombo, _liabilityOwnerCombo;
        private Label _mcpStatusLabel;
        private Button _btnMcpSetup, _btnMcpRemove;
        /// <summary>
        /// The wages rows that UpdateWagesPanel hides; the enable checkbox is not among them.
        /// </summary>
        private readonly List<Control> _wagesUiControls = new List<Control>();
        private readonly List<(string Kind, ComboBox Combo)> _pdfMappingCombos = new List<(string Kind, ComboBox Combo)>();
        /// <summary>
        /// The group combos with the groups they query; ReloadSettings refills them from this list.
        /// </summary>
        private readonly List<(ComboBox Combo, string[] Groups)> _watchOwnerCombos = new List<(ComboBox Combo, string[] Groups)>();
        /// <summary>
        /// Autocomplete source for each list combo; RefillListCombo updates it whenever the items
        /// are rebuilt.
        /// </summary>
        private readonly Dictionary<ComboBox, List<string>> _comboSourceValues = new Dictionary<ComboBox, List<string>>();

        /// <summary>
        /// A selectable one-pixel control with no tab stop. Focusing it pulls focus out of any
        /// editor without landing on another input.
        /// </summary>
        private sealed class FocusSink : Control
        {
            public FocusSink()
            {
                SetStyle(ControlStyles.Selectable, true);
                TabStop = false;
                Size = new Size(1, 1);
                Location = new Point(0, 0);
            }
        }

        /// <summary>
        /// Both wage combos use this one static group list.
        /// </summary>
        private static readonly string[] _wageAccountGroups = new[]{StringTable.aMJ(), StringTable.aMj()};
        /// <summary>
        /// Static, so it is shared by every instance and keyed by combo. It holds the
        /// case-insensitive set of names from each group combo's last query, which UpdateComboColor
        /// checks against.
        /// </summary>
        private static readonly Dictionary<ComboBox, HashSet<string>> _comboItemUpper = new Dictionary<ComboBox, HashSet<string>>();
        private static readonly ToolTip _comboToolTip = new ToolTip();
    }
}
