/*
 * Keeps an in-memory list of bills for a web-hosted screen, writes it out as JSON rows, and reacts
 * to string actions sent back from the view. Build fills the list from stored records, and
 * OnMessage sends each action to reload, push, clear, remove, mark or allocation handlers. Row
 * selections come back as comma-separated positions into items, matching the index WriteState
 * writes, so any replacement of items makes older indices point at different bills. Reload and
 * push run asynchronously between SetActive(true) and SetActive(false), and OnMessage ignores all
 * input while any control is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bridge;
using Reconciliation;
using Reporting2;
using WebHost;
using Messages = Resources.Messages;
namespace Reporting
{
public sealed class BillReport : BridgeControl
{
/// <summary>
/// Positions in this list are the row indices the view sends back. Reload, Build and removal
/// replace it with a new list, while the clear action empties it in place.
/// </summary>
private System.Collections.Generic.List<BillItem> items = new System.Collections.Generic.List<BillItem>();

public BillReport()
: base(Messages.BRC())
{
Tick();
}

protected override void Build()
{
string path = SqliteStore.GetValue(Messages.J());
// The result replaces items completely, so selections made against the earlier list no longer line
// up.
items = RecordCodec.A<BillItem>(LedgerStore.LoadBillRecords(path), (BillItem item) => item.Date(), (BillItem item) => item.Narration()).ToList();
string text = CashAccounts.SelectAccount(path);
foreach (BillItem item in items)
{
// Only items whose f() value equals the Bw message, ignoring case, receive the account text
// through C(); all others are left as they are.
if (string.Equals(item.Status, Messages.Bw(), StringComparison.OrdinalIgnoreCase))
{
item.SetDebitName(text);
}
}
}

/// <summary>
/// Zero is rendered as the s() message text rather than as a number. Any other amount is formatted
/// with the bI prefix followed by the decimal count, so two configured decimals append "2", and the
/// current culture is applied.
/// </summary>
private static string FormatAmount(double amount)
{
string result;
if (!(amount == 0.0))
{
double num = amount;
result = num.ToString(Messages.bI() + DecimalSettings.GetDecimals(null).ToString(), System.Globalization.CultureInfo.CurrentCulture);
}
else
{
result = Messages.s();
}
return result;
}

protected override void WriteState(System.Text.Json.Utf8JsonWriter writer)
{
writer.WriteStartArray(Messages.acW());
for (int i = 0; i < items.Count; i++)
{
BillItem w = items[i];
string text = w.Status ?? Messages.s();
writer.WriteStartObject();
// This index is the value SelectItems later parses back, so it must stay the item's position in
// items.
writer.WriteNumber(Messages.aoZ(), i);
writer.WriteString(Messages.aWX(), w.DisplayDate() ?? Messages.s());
writer.WriteString(Messages.BBT(), w.CreditName() ?? Messages.s());
writer.WriteString(Messages.aIQ(), w.DebitName() ?? Messages.s());
writer.WriteString(Messages.aJn(), FormatAmount(w.Amount()));
writer.WriteString(Messages.qd(), w.Narration() ?? Messages.s());
writer.WriteString(Messages.aIp(), w.E() ?? Messages.s());
writer.WriteString(Messages.BRc(), w.e() ?? Messages.s());
writer.WriteString(Messages.BlN(), text);
// The label is chosen in a fixed order: the pushed check wins over the error check, which wins
// over a case-insensitive match with IN; anything else gets the s() text.
writer.WriteString(Messages.BRD(), RecordStore.IsPushedValue(text) ? Messages.ar() : (RecordStore.IsErrorValue(text) ? Messages.BOM() : (string.Equals(text, Messages.IN(), StringComparison.OrdinalIgnoreCase) ? Messages.BEk() : Messages.s())));
// A null F() list is written as a count of 0.
writer.WriteNumber(Messages.BRd(), w.Allocations()?.Count ?? 0);
writer.WriteEndObject();
}
writer.WriteEndArray();
// The total covers only the bills PrepareBills keeps, and PrepareBills calls b with BW on every
// item, so writing state also changes the items. Unlike FormatAmount, zero is written as a number
// here, and no culture is passed, so the thread's current culture is used.
double total = PrepareBills().Sum((BillItem item) => item.Amount());
writer.WriteString(Messages.Vz(), total.ToString(Messages.bI() + DecimalSettings.GetDecimals(null).ToString()));
}

protected override void OnMessage(string action, string value)
{
// Actions that arrive while a reload or push is running are dropped, not queued.
if (BridgeControl.IsAnyActive())
{
return;
}
if (action == Messages.Bdo())
{
if (value == Messages.Bok())
{
Reload();
}
if (value == Messages.dJ())
{
Process();
}
if (value == Messages.BMN())
{
items.Clear();
Refresh();
}
}
else if (action == Messages.BRE())
{
// An empty selection returns without refreshing. The removed bills are not saved here, only taken
// out of the list.
HashSet<BillItem> list = SelectItems(value).ToHashSet();
if (list.Count == 0)
{
return;
}
items = items.Where((BillItem item) => !list.Contains(item)).ToList();
Refresh();
}
else if (action == Messages.BMO())
{
MarkBills(SelectItems(value), false);
}
else if (action == Messages.rS())
{
MarkBills(SelectItems(value), true);
}
else if (action == Messages.qD())
{
// Only the first valid index is used, even if several are sent.
BillItem bill = SelectItems(value).FirstOrDefault();
if (bill != null)
{
ShowAllocations(bill);
}
}
}

/// <summary>
/// Splits on commas and drops empty pieces, then keeps each piece that parses as an int within 0 to
/// Count-1 and has not been seen before, in order of first appearance. With five items, "2,x,2,9"
/// yields just items[2]; null yields an empty list.
/// </summary>
private System.Collections.Generic.List<BillItem> SelectItems(string indices)
{
System.Collections.Generic.List<BillItem> list = new System.Collections.Generic.List<BillItem>();
string[] array = (indices ?? Messages.s()).Split(',', StringSplitOptions.RemoveEmptyEntries);
foreach (string s in array)
{
if (int.TryParse(s, out var result) && result >= 0 && result < items.Count && !list.Contains(items[result]))
{
list.Add(items[result]);
}
}
return list;
}

/// <summary>
/// Calls b with BW on every item before filtering, then returns a new list of those whose b() is
/// not blank. WriteState, SaveBills and ProcessAsync all go through this step.
/// </summary>
private System.Collections.Generic.List<BillItem> PrepareBills()
{
foreach (BillItem item in items)
{
item.SetVoucherType(Messages.BW());
}
return items.Where((BillItem item) => !string.IsNullOrWhiteSpace(item.CreditName())).ToList();
}

private void SaveBills(string path)
{
// Only the subset kept by PrepareBills is written to the store.
LedgerStore.SaveBillItems(path, PrepareBills());
}

private void ShowAllocations(BillItem bill)
{
System.Collections.Generic.List<TaldeTor.Models.BillAllocation> list = bill.Allocations() ?? new System.Collections.Generic.List<TaldeTor.Models.BillAllocation>();
// A null or empty allocation list posts a message and returns instead of opening an empty view.
if (list.Count == 0)
{
Post(Messages.BRe(), Messages.BRF(), false);
return;
}
System.Collections.Generic.List<string[]> data = list.Select(delegate(TaldeTor.Models.BillAllocation allocation)
{
// The four cells follow the order of the four column definitions below; the amount uses
// DecimalSettings.FormatAmount, not this class's FormatAmount.
return new string[4]
{
allocation.GetKind() ?? Messages.s(),
allocation.GetName() ?? Messages.s(),
DecimalSettings.FormatAmount(allocation.GetAmount(), null),
allocation.GetSide() ?? Messages.s()
};
}).ToList();
Subscribe(Messages.qD(), new BridgeControl.MessageBuilder(Messages.BRf(), $"{bill.CreditName()}{Messages.aPG()}{bill.DisplayDate()}{Messages.BRG()}{FormatAmount(bill.Amount())}", true).Options(Messages.avx(), Messages.Oc(), new (string, object)[2]
{
(Messages.aqO(), new object[4]
{
new System.Collections.Generic.Dictionary<string, object> { [Messages.BBp()] = Messages.BRg() },
new System.Collections.Generic.Dictionary<string, object> { [Messages.BBp()] = Messages.BRH() },
new System.Collections.Generic.Dictionary<string, object>
{
[Messages.BBp()] = Messages.bR(),
[Messages.BNy()] = true
},
new System.Collections.Generic.Dictionary<string, object>
{
[Messages.BBp()] = Messages.BRh(),
[Messages.BnX()] = true
}
}),
(Messages.acW(), data)
}).Action(Messages.aEA(), Messages.BEq(), Messages.Bds(), true, false, false, null, null, null), delegate
{
}, null);
}

private async void Process()
{
string folderPath = SqliteStore.GetValue(Messages.J());
// Without a stored path, a message is posted and the busy flag is never set.
if (string.IsNullOrWhiteSpace(folderPath))
{
Post(Messages.Brv(), Messages.apn(), false);
return;
}
SetActive(true);
try
{
await ProcessAsync(folderPath);
}
finally
{
SetActive(false);
}
}

/// <summary>
/// Splits bills three ways: pushedCount counts pushed ones, failed holds error ones, and the
/// returned list holds the rest. For a pushed, an error and an other bill, the result is 1, [error]
/// and [other].
/// </summary>
private static System.Collections.Generic.List<BillItem> SplitByStatus(System.Collections.Generic.List<BillItem> bills, out int pushedCount, out System.Collections.Generic.List<BillItem> failed)
{
pushedCount = bills.Count((BillItem item) => RecordStore.IsPushedValue(item.Status));
failed = bills.Where((BillItem item) => RecordStore.IsErrorValue(item.Status)).ToList();
System.Collections.Generic.List<BillItem> result = bills.Where((BillItem item) => !RecordStore.IsPushedValue(item.Status) && !RecordStore.IsErrorValue(item.Status)).ToList();
return result;
}

private async void Reload()
{
string path = SqliteStore.GetValue(Messages.J());
if (string.IsNullOrWhiteSpace(path))
{
Post(Messages.Brv(), Messages.apn(), false);
return;
}
SetActive(true);
try
{
await FetchBillsAsync(path);
}
finally
{
SetActive(false);
}
}

private async System.Threading.Tasks.Task FetchBillsAsync(string path)
{
// Connect, class setup and confirmation must all succeed in that order; any false return ends the
// fetch without a message.
if (!(await ConnectAsync(path)))
{
return;
}
if (!(await ApplyClassesAsync(path, new string[] { Messages.BW() })) || !(await ConfirmAsync(path)))
{
return;
}
ProfileDetails profile = ItemLookup.LoadProfile(path);
System.DateTime? folder = BillRepository.GetLastSyncedAt(path);
// When this returns text, the user is asked, and any reply except ar stops the fetch. Accepting
// clears the date so the repository call receives null.
string text = BillRepository.GetSkipReason(folder, profile.EndDate());
if (text != null)
{
string text2 = await PromptAsync(Messages.BkF(), text, Messages.Bkf(), null, Messages.BkG(), true);
if (text2 != Messages.ar())
{
return;
}
folder = null;
}
System.Collections.Generic.List<string> warnings = new System.Collections.Generic.List<string>();
System.Collections.Generic.List<BillItem> list = BillRepository.LoadItems(path, profile.StartDate(), profile.EndDate(), profile.FirstRate(), profile.Items(), profile.ItemOverrides(), warnings, folder);
items = list.ToList();
Refresh();
double total = list.Sum((BillItem item) => item.Amount());
// The title and last argument depend on whether warnings is empty, and any warnings are joined
// onto the count and total.
Notify((warnings.Count == 0) ? Messages.BYV() : Messages.BYu(), $"{Messages.BYv()}{list.Count}{Messages.BYW()}{total.ToString(Messages.bI() + DecimalSettings.GetDecimals(null).ToString())}" + ((warnings.Count <= 0) ? Messages.s() : (Messages.BYw() + string.Join(Messages.BKf(), warnings))), (warnings.Count == 0) ? Messages.ar() : Messages.BdP());
}

private async System.Threading.Tasks.Task ProcessAsync(string path)
{
if (!(await ConnectAsync(path)))
{
return;
}
if (!(await ApplyClassesAsync(path, new string[] { Messages.BW() })))
{
return;
}
System.Collections.Generic.List<BillItem> list = PrepareBills();
// With nothing left after PrepareBills, a message is posted and no job runs.
if (list.Count == 0)
{
Post(Messages.BvR(), Messages.BYX(), false);
return;
}
int pushedCount;
System.Collections.Generic.List<BillItem> failed;
System.Collections.Generic.List<BillItem> collection = SplitByStatus(list, out pushedCount, out failed);
bool failedSkipped = false;
if (failed.Count > 0)
{
// A reply of aEA cancels the whole push, ar adds the failed bills back, and any other reply skips
// them. The extra choice is offered only when other bills remain to push.
string text = await PromptAsync(Messages.BYx(), $"{failed.Count}{Messages.BYY()}" + Messages.BYy(), Messages.BvP(), (collection.Count > 0) ? Messages.Bvp() : null, Messages.BvQ(), true);
if (text == Messages.aEA())
{
return;
}
if (text == Messages.ar())
{
collection.AddRange(failed);
}
else
{
failedSkipped = true;
}
}
if (collection.Count == 0)
{
// Explains why nothing ran: the pushed count if any, otherwise a fallback text, plus a note when
// failed bills were skipped.
string reason = (pushedCount > 0) ? $"{pushedCount}{Messages.BYz()}" : Messages.BYZ();
string skippedNote = failedSkipped ? $"{Messages.ByA()}{failed.Count}{Messages.Bya()}" : Messages.s();
Post(Messages.BvR(), string.Concat(reason, skippedNote, Messages.ByB()), false);
return;
}
// Records each bill's f() value before it is overwritten with the pending status, and passes it to
// the job.
System.Collections.Generic.Dictionary<BillItem, string> originalStatusByBill = collection.ToDictionary((BillItem item) => item, (BillItem item) => item.Status);
foreach (BillItem item in collection)
{
RecordStore.ApplyStatus(item, RecordStore.MatchStatus.Pending);
}
// Saving before the job stores the pending status; the second save after the job stores whatever
// the job changed.
SaveBills(path);
Refresh();
TaskModels.TaskResult r = await StartJobAsync(Messages.Byb(), 0, (System.IProgress<TaskModels.ProgressReport> progress, System.Threading.CancellationToken token) => BillRepository.AllocateItems(path, collection, progress, token, originalStatusByBill));
SaveBills(path);
Refresh();
if (r.IsCancelled)
{
return;
}
if (r.HasFailed)
{
Notify(Messages.BWJ(), r.ErrorMessage, Messages.BEk());
return;
}
// A job result that is not a BillOutcome ends silently after the save.
if (!(r.Value is BillOutcome outcome))
{
return;
}
// Full success needs c(), D() and d() all zero and E() false. The title checks E() first, and the
// last argument falls back to BdP when no c() failures occurred.
bool allSucceeded = outcome.Failed == 0 && outcome.Rejected == 0 && outcome.Skipped == 0 && !outcome.IsPartial;
string title = outcome.IsPartial ? Messages.BNC() : (allSucceeded ? Messages.ByC() : Messages.BNA());
Notify(title, string.Concat(outcome.IsPartial ? ($"{Messages.BmT()}{outcome.Processed}{Messages.Fs()}{outcome.Total}{Messages.Byc()}" + Messages.ByD()) : Messages.s(), $"{Messages.Byd()}{outcome.Created}{Messages.ByE()}{outcome.Added}{Messages.Bye()}{outcome.Failed}", (outcome.Rejected > 0) ? $"{Messages.ByF()}{outcome.Rejected}{Messages.Byf()}" : Messages.s(), (pushedCount > 0) ? $"{Messages.ByG()}{pushedCount}{Messages.Byg()}" : Messages.s(), (outcome.Skipped > 0) ? ($"{Messages.atw()}{outcome.Skipped}{Messages.ByH()}" + Messages.BmZ()) : Messages.s(), (outcome.Failed > 0) ? Messages.Byh() : Messages.s()), allSucceeded ? Messages.ar() : ((outcome.Failed > 0) ? Messages.BEk() : Messages.BdP()));
}

private static bool IsHandledStatus(string status)
{
if (!RecordStore.IsPushedValue(status) && !RecordStore.IsErrorValue(status))
{
// A null status is treated as the s() text and trimmed before the case-insensitive match with IN.
return string.Equals((status ?? Messages.s()).Trim(), Messages.IN(), StringComparison.OrdinalIgnoreCase);
}
return true;
}

private async void MarkBills(System.Collections.Generic.List<BillItem> selected, bool strict)
{
// Strict mode keeps bills that are not pushed; otherwise only bills passing IsHandledStatus are
// kept. Bills with a blank b() are excluded in both modes.
System.Collections.Generic.List<BillItem> list = selected.Where((BillItem item) => !string.IsNullOrWhiteSpace(item.CreditName())).Where((BillItem item) => strict ? !RecordStore.IsPushedValue(item.Status) : IsHandledStatus(item.Status)).ToList();
if (list.Count == 0)
{
return;
}
if (strict)
{
string text = await PromptAsync($"{Messages.BwR()}{list.Count}{Messages.ByI()}", Messages.Byi(), Messages.Bws(), null, Messages.BFs(), false);
if (text != Messages.ar())
{
return;
}
}
else
{
// Non-strict mode asks for confirmation only when some bills are pushed or errored; bills that
// only match IN are changed without a prompt.
int num = list.Count((BillItem item) => RecordStore.IsPushedValue(item.Status) || RecordStore.IsErrorValue(item.Status));
int num2 = ((num > 0) ? 1 : 0);
if (num2 != 0)
{
string text2 = await PromptAsync(Messages.ByJ(), $"{num}{Messages.Byj()}" + Messages.ByK(), Messages.Bwq(), null, Messages.BFs(), true);
if (text2 != Messages.ar())
{
return;
}
}
}
foreach (BillItem item in list)
{
item.Status = strict ? Messages.gu() : Messages.Bw();
}
string storedKey = SqliteStore.GetValue(Messages.J());
// Without a stored path the changes stay in memory only, but the view is still refreshed.
if (!string.IsNullOrWhiteSpace(storedKey))
{
SaveBills(storedKey);
}
Refresh();
}
}
}
