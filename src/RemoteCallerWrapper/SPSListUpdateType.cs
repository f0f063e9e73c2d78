/*
 * Kinds of operation that ItemsAddUpdateDelete takes for each row: add, update or delete.
 */
namespace RemoteCallerWrapper {
    public enum SPSListUpdateType { New, Update, Delete }
}
