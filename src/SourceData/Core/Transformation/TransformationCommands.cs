namespace ElnoVel.SourceData.Transformation;

/// <summary>A new transformation with only its Source step; the source is set with the Source step.</summary>
public class AddTransformationCommand
{
    public string Name { get; set; }
    public int? GroupId { get; set; }
}

public class ModifyTransformationNameCommand
{
    public int TransformationId { get; set; }
    public string Name { get; set; }
}

public class ModifyTransformationBackgroundColorCommand
{
    public int TransformationId { get; set; }
    public string BackgroundColor { get; set; }
}

/// <summary>Transformation ids in their new order.</summary>
public class ReorderTransformationsCommand
{
    public List<int> TransformationIds { get; set; } = new();
}

/// <summary>The group's transformation ids in their new order.</summary>
public class ReorderTransformationInGroupCommand
{
    public int GroupId { get; set; }
    public List<int> TransformationIds { get; set; } = new();
}

public class AddTransformationGroupCommand
{
    public string Name { get; set; }
}

public class ModifyTransformationGroupCommand
{
    public int GroupId { get; set; }
    public string Name { get; set; }
}

/// <summary>Group ids in their new order.</summary>
public class ReorderTransformationGroupsCommand
{
    public List<int> GroupIds { get; set; } = new();
}

public class CloneTransformationCommand
{
    public int TransformationId { get; set; }
    public string Name { get; set; }
}
