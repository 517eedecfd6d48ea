/// <summary>
/// Exhibition record whose FillAdditionalData copies only the type from another record, keeping Id.
/// </summary>
public class ExhibitionData
{
    public int Id;
    public int ExhibitionType;

    public void FillAdditionalData(ExhibitionData data)
    {
        ExhibitionType = data.ExhibitionType;
    }
}
