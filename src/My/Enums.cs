/*
 * Small enums used across the My namespace: installer actions, list dialog modes, license kinds,
 * workflow scopes and list update kinds, each numbered from zero.
 */
namespace My {
    public enum InstallerActionKeyValue {
        Undefined = 0,
        Install = 1,
        Upgrade = 2,
        Change = 3,
        Repair = 4,
        Remove = 5,
    }
    public enum ListDialogType {
        New = 0,
        Edit = 1,
        Disp = 2,
        Error = 3,
    }
    public enum LicenseType {
        None = 0,
        Trial = 1,
        Full = 2,
    }
    public enum WorkflowType {
        Site = 0,
        List = 1,
        ContentType = 2,
    }
    public enum SPSListUpdateType {
        New = 0,
        Update = 1,
        Delete = 2,
    }
}
