namespace App.Accounting
{
    public class CategoryItem
    {
        public string Name { get; set; }
    }
}
