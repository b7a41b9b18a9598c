/*
 * Builds the application's styles in code rather than from a XAML file. Load creates an empty
 * Styles and wraps it in a service provider that reports it as the root object. It then passes
 * both to Populate, which fills the collection with the SS-class styles, and App.Initialize adds
 * the result after loading its own XAML. The Templates methods build the control trees for the two
 * templates that Populate sets, each time a control applies one of them.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;

namespace QuaroDor
{
    public partial class AppStyles
    {
        /// <summary>
        /// The program's styles (AppStyles), populated outside a XAML loader.
        /// </summary>
        public static Styles Load()
        {
            // This one Styles instance is both the value returned and the root object that
            // Populate and the deferred templates see through the provider.
            var styles = new Styles();
            // CreateRootServiceProviderV3(null) supplies the runtime's own services. The wrapper
            // handles the root-object lookup itself, and Populate keeps the wrapper for the
            // templates it defers.
            Populate(new StylesServiceProvider(styles, XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null)), styles);
            return styles;
        }

        // What a XAML loader would hand Populate: the root object, the rest from the runtime.
        private sealed class StylesServiceProvider(Styles root, IServiceProvider runtime) : IServiceProvider, IRootObjectProvider
        {
            /// <summary>
            /// RootObject and IntermediateRootObject both return the same Styles, because nothing
            /// else sits between it and the caller.
            /// </summary>
            public object RootObject => root;
            public object IntermediateRootObject => root;
            /// <summary>
            /// Only IRootObjectProvider is answered here, with this wrapper. Every other service
            /// type goes to the runtime provider unchanged.
            /// </summary>
            public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : runtime.GetService(serviceType);
        }

        /// <summary>
        /// The two control templates that Populate defers to.
        /// </summary>
        private static class Templates
        {
            // DataGridColumnHeader: the header text centred on the header's own background.
            public static object DataGridColumnHeader(IServiceProvider serviceProvider) => new Border
            {
                [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                Child = new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    VerticalAlignment = VerticalAlignment.Center,
                    [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                    [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
                    [!ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty),
                    [!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty)
                }
            };

            // TabItem: the header in a rounded border that takes the item's brushes.
            public static object TabItem(IServiceProvider serviceProvider) => new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                [!ContentPresenter.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                [!ContentPresenter.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                [!ContentPresenter.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
                [!ContentPresenter.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty),
                [!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
                [!ContentPresenter.ContentProperty] = new TemplateBinding(HeaderedContentControl.HeaderProperty),
                [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(HeaderedContentControl.HeaderTemplateProperty)
            };
        }
    }
}
