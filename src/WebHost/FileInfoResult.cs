/*
 * The outcome of matching a payer to a contact: the party name found, the note that explains a
 * doubtful or partial match, and whether the match needs a warning.
 */
namespace WebHost
{
    public sealed class FileInfoResult
    {
        private string partyName;
        private string note;
        private bool flagged;

        public void SetPartyName(string name) => partyName = name;
        public void SetNote(string text) => note = text;
        public void SetFlagged(bool value) => flagged = value;

        public string PartyName() => partyName;
        public string MatchedName() => note;
        public bool IsConfirmed() => flagged;
    }
}
