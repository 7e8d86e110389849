// Stands in for the SDM resource-editing item contract (SDM.UI.Controls.ResourceEditing.IResourceItem):
// an item the resource pages list, copy for editing and copy back.
namespace SDM.UI.Controls.ResourceEditing;

public interface IResourceItem
{
    string Key { get; }

    string DisplayName { get; }

    string StatusText { get; }

    IResourceItem Clone();

    void CopyFrom(IResourceItem source);
}
