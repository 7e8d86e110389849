// Stands in for the SDM host's setting-view registration (SDM.UI.Foundation.SettingViewDef and
// SDM.Plugin.Wpf's RegisterSettingView): a plug-in adds a page to the settings shell with its id,
// name, section, icon, order, the lowest operation mode that sees it, and a factory for its view.
using Microsoft.Extensions.DependencyInjection;
using SDM.Equipment.Operation;

namespace SDM.UI.Foundation
{
    public sealed class SettingViewDef
    {
        public string SettingId { get; set; } = string.Empty;

        public string SettingName { get; set; } = string.Empty;

        public string SectionId { get; set; } = string.Empty;

        public string Icon { get; set; } = string.Empty;

        public int Order { get; set; }

        public OperationMode MinOperationMode { get; set; }
    }

    /// <summary>One registered setting page; the shell calls CreateView when the page opens.</summary>
    public sealed record SettingViewRegistration(SettingViewDef Definition, Func<IServiceProvider, object> CreateView);
}

namespace SDM.Plugin.Wpf
{
    using SDM.UI.Foundation;

    public static class SettingViewRegistrationExtensions
    {
        /// <summary>Registers the page; the view is only created when the shell opens it.</summary>
        public static IServiceCollection RegisterSettingView(this IServiceCollection services, SettingViewDef definition, Func<IServiceProvider, object> createView) =>
            services.AddSingleton(new SettingViewRegistration(definition, createView));
    }
}
