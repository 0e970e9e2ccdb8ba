namespace SmartDockShared.Mqtt.Payload;

/// <summary>
/// Describes one change notice: op holds an Operation constant, model a Model constant, and
/// modelIDs the affected record ids.
/// </summary>
internal struct CRUDPayload
{
    public string op { get; set; }
    public string model { get; set; }
    public string[] modelIDs { get; set; }

    public static class Operation
    {
        public const string Create = "model-create";
        public const string Update = "model-update";
        public const string Patch = "model-patch";
        public const string Delete = "model-delete";
    }
    public static class Model
    {
        public const string Users = "users";
        public const string Sites = "sites";
        public const string Docks = "docks";
        public const string DockStatuses = "dockstatuses";
        public const string Locations = "locations";
        public const string Groups = "groups";
        public const string Uplinks = "uplinkgroups";
    }

    public override string ToString()
    {
        // modelIDs must be set here, because string.Join throws on a null array.
        return $"Operation: {this.op} Model: {this.model} ModelIds: {string.Join(",", this.modelIDs!)}";
    }
}
