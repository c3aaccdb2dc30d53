namespace App.Accounting
{
    public class ExportOptions {
        public int Version
        {get;set;}
        public string FilePath
        {get;set;}
        public string FileName
        {get;set;}
        public string Delimiter
        {get;set;}
        public bool IncludeHeader
        {get;set;}
        public bool IncludeTotals
        {get;set;}
        public bool IncludeEmpty
        {get;set;}
        public int Precision
        {get;set;}
        public string Encoding
        {get;set;}
    }
}
