namespace App.Accounting;

public class DataRecord
{
}
