/// <summary>
/// Access levels for an exhibition, numbered from Visitor 0 up to GrandMaster 3.
/// </summary>
public enum ExhibitionAccessRole
{
    Visitor = 0,
    Speaker = 1,
    Admin = 2,
    GrandMaster = 3
}
