// Stands in for small SDM platform SDK types the communication plug-in names: the operation mode a
// setting page needs (SDM.Equipment.Operation), the no-permission marker of debug commands
// (SDM.Core.Security), and the plain singleton marker (SDM.Plugin.SDK.Registration).
namespace SDM.Equipment.Operation
{
    public enum OperationMode
    {
        Engineering
    }
}

namespace SDM.Core.Security
{
    /// <summary>Marks a command that needs no permission, with the reason.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Field)]
    public sealed class NoPermissionAttribute : Attribute
    {
        public NoPermissionAttribute(string reason) => Reason = reason;

        public string Reason { get; }
    }
}

namespace SDM.Plugin.SDK.Registration
{
    /// <summary>Marks a class registered as a singleton of its own type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute : Attribute
    {
    }
}
