using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace App.Accounting
{
    public class UsageSection {
        public string Heading
        {get;set;}
        public string Subheading
        {get;set;}
        public List<UsageLine> Entries
        {get;set;}
        public string Footer
        {get;set;}
    }
}
