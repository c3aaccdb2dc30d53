namespace App.Accounting;

public class CategoryItem
{
}
