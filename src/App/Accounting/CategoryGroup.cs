using System.Collections.Generic;

namespace App.Accounting
{
    public class CategoryGroup {
        public string Name
        {get;set;}
        public List<CategoryItem> Items
        {get;set;}
        = new();
        public List<string> Tags
        {get;set;}
        = new();
    }

    public class TallyField {
        public string Key
        {get;set;}
        public string Value
        {get;set;}
        public bool IsRequired
        {get;set;}
    }
}
