namespace App.Accounting
{
    public class ReportFilter {
        public string Account
        {get;set;}
        public string Category
        {get;set;}
        public bool IncludeCredits
        {get;set;}
        public bool IncludeDebits
        {get;set;}
        public bool IncludeVoided
        {get;set;}
    }
}
