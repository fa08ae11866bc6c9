namespace ElnoVel.SourceData.Specialty;

/// <summary>A specialty: a named, ordered area with users. Serves as entity and list item.</summary>
public class SpecialtyListItemDto
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int Order { get; set; }
}

public enum SpecialtyUserRole
{
    Owner = 0,
    Referent = 1
}

public class SpecialtyUser
{
    public int Id { get; set; }
    public int SpecialtyId { get; set; }
    public string UserName { get; set; }
    public SpecialtyUserRole Role { get; set; }
}

/// <summary>Which columns a reader sees: every column, or those with no specialty or one of the current user's.</summary>
public class SpecialtyFilterContext
{
    public bool FilterByUserSpecialties { get; private set; }

    public static SpecialtyFilterContext NoFilter() => new() { FilterByUserSpecialties = false };

    public static SpecialtyFilterContext AllUserSpecialties() => new() { FilterByUserSpecialties = true };
}
