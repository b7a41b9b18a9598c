/*
 * Fills a Styles collection with control styles, each hung off a class name that starts with SS,
 * so a control takes one only when it carries that class. Colours come from the dynamic resource
 * keys Vana, Svarna, Rajat, Dhumra, Vatika and Ashma, looked up from the resources in scope.
 * Fonts, sizes, borders and alignment are fixed values. The :pointerover and :selected styles
 * layer on top of the base styles and stop applying when the state ends. The DataGrid header and
 * the TabItem get templates built from AppStyles.Templates against serviceProvider.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;

namespace QuaroDor
{
    public partial class AppStyles
    {
        /// <summary>
        /// Styles are added in a fixed order, and when two equally specific styles match the same
        /// control, the later one wins. serviceProvider is used only for the two deferred
        /// templates, which are built against it when a control applies them.
        /// </summary>
        public static void Populate(IServiceProvider serviceProvider, Styles styles)
        {
            // Base look of an SSButton: a 1-pixel Svarna border with 5-pixel corners, Rajat text
            // in 16-point Verdana, a fixed 35-pixel height and centred content.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(Button)), "SSButton"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Vana")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Svarna")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5, 5, 5, 5)),
                    new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Verdana")),
                    new Setter(TemplatedControl.FontSizeProperty, 16d),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Rajat")),
                    new Setter(Layoutable.HeightProperty, 35d),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
                }
            });

            // This hover style targets the ContentPresenter inside the button's template rather
            // than the button itself. It therefore lays the Svarna border and the hand cursor over
            // the drawn part only while :pointerover holds, and leaves the base style's values in
            // place.
            styles.Add(new Style
            {
                Selector = Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Class(Selectors.OfType(null, typeof(Button)), "SSButton"), ":pointerover")), typeof(ContentPresenter)),
                Setters =
                {
                    new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("Svarna")),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                }
            });

            // The SSDatePicker uses a bottom-only 1-pixel Dhumra border, so it reads as an
            // underlined field. Its height is 30 pixels, it shows the selected date in the long
            // format, and its content is centred both ways.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(CalendarDatePicker)), "SSDatePicker"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Vana")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Dhumra")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5, 5, 5, 5)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Verdana")),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Rajat")),
                    new Setter(Layoutable.HeightProperty, 30d),
                    new Setter(CalendarDatePicker.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(CalendarDatePicker.SelectedDateFormatProperty, CalendarDatePickerFormat.Long),
                    new Setter(CalendarDatePicker.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // The SSComboBox has the same underline look as the date picker, but its text uses
            // Dhumra rather than Rajat, in 14-point Verdana.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(ComboBox)), "SSComboBox"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Vana")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Dhumra")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5, 5, 5, 5)),
                    new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Verdana")),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Dhumra")),
                    new Setter(ComboBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ComboBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Items anywhere under an SSComboBox repeat its font, Dhumra colour and centring.
            // Because this is a descendant selector, the items need not be direct children of the
            // combo box.
            styles.Add(new Style
            {
                Selector = Selectors.OfType(Selectors.Descendant(Selectors.Class(Selectors.OfType(null, typeof(ComboBox)), "SSComboBox")), typeof(ComboBoxItem)),
                Setters =
                {
                    new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Verdana")),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Dhumra")),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Any Border under a Popup inside an SSComboBox gets a Vatika background at full
            // opacity. This gives the drop-down list a solid backdrop.
            styles.Add(new Style
            {
                Selector = Selectors.OfType(Selectors.Descendant(Selectors.OfType(Selectors.Descendant(Selectors.Class(Selectors.OfType(null, typeof(ComboBox)), "SSComboBox")), typeof(Popup))), typeof(Border)),
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Vatika")),
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            // An SSDataGrid is read-only and lets the user sort columns but not resize them. It
            // draws only horizontal grid lines, in Ashma, inside a 1-pixel Dhumra frame. The child
            // styles below use the nesting selector, so they reach only into the template of a
            // grid carrying this class.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(DataGrid)), "SSDataGrid"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Vana")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Dhumra")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(DataGrid.CanUserResizeColumnsProperty, false),
                    new Setter(DataGrid.CanUserSortColumnsProperty, true),
                    new Setter(DataGrid.GridLinesVisibilityProperty, DataGridGridLinesVisibility.Horizontal),
                    new Setter(DataGrid.HorizontalGridLinesBrushProperty, new DynamicResourceExtension("Ashma")),
                    new Setter(DataGrid.IsReadOnlyProperty, true)
                },
                Children =
                {
                    new Style
                    {
                        // Rows inside the grid's rows presenter get 10-point Verdana in Rajat. The
                        // cell style that follows sets its own 12 points, so cell text shows at 12
                        // rather than inheriting the row's 10.
                        Selector = Selectors.OfType(Selectors.Descendant(Selectors.OfType(Selectors.Template(Selectors.Nesting(null)), typeof(DataGridRowsPresenter))), typeof(DataGridRow)),
                        Setters =
                        {
                            new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Verdana")),
                            new Setter(TemplatedControl.FontSizeProperty, 10d),
                            new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Rajat"))
                        }
                    },
                    new Style
                    {
                        Selector = Selectors.OfType(Selectors.Descendant(Selectors.OfType(Selectors.Descendant(Selectors.OfType(Selectors.Template(Selectors.Nesting(null)), typeof(DataGridRowsPresenter))), typeof(DataGridRow))), typeof(DataGridCell)),
                        Setters =
                        {
                            new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Verdana")),
                            new Setter(TemplatedControl.FontSizeProperty, 12d),
                            new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Rajat")),
                            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                        }
                    },
                    new Style
                    {
                        Selector = Selectors.OfType(Selectors.Descendant(Selectors.OfType(Selectors.Template(Selectors.Nesting(null)), typeof(DataGridColumnHeadersPresenter))), typeof(DataGridColumnHeader)),
                        Setters =
                        {
                            new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Vatika")),
                            new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Rajat")),
                            new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Verdana")),
                            new Setter(TemplatedControl.FontSizeProperty, 12d),
                            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                            new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0, 4, 0)),
                            new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
                            {
                                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(Templates.DataGridColumnHeader, serviceProvider)
                            })
                        }
                    }
                }
            });

            // An SSExpander gets a Vatika background with 10-pixel rounded corners. Its header is
            // styled separately in the next entry.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(Expander)), "SSExpander"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Vatika")),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10, 10, 10, 10))
                }
            });

            // Reaches the ToggleButton in the expander's template, which is its clickable header.
            // The header gets an Ashma background and 20-point Verdana text in Svarna.
            styles.Add(new Style
            {
                Selector = Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(Expander)), "SSExpander")), typeof(ToggleButton)),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Ashma")),
                    new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Verdana")),
                    new Setter(TemplatedControl.FontSizeProperty, 20d),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Svarna"))
                }
            });

            // An SSLabel matches the SSTextBox field look: a Vana background, a bottom-only Dhumra
            // line and centred 14-point Rajat text. A label and a text box placed side by side
            // therefore line up in style.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(Label)), "SSLabel"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Vana")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Dhumra")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5, 5, 5, 5)),
                    new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Verdana")),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Rajat")),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Items in an SSListBox are centred horizontally with 4 pixels of padding on every
            // side.
            styles.Add(new Style
            {
                Selector = Selectors.OfType(Selectors.Descendant(Selectors.Class(Selectors.OfType(null, typeof(ListBox)), "SSListBox")), typeof(ListBoxItem)),
                Setters =
                {
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 4, 4, 4))
                }
            });

            // An SSRadarButton stretches both ways to fill the space it is given, instead of
            // having the fixed height of an SSButton. It has an Ashma background, a Dhumra border
            // and 18-point Svarna text.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(Button)), "SSRadarButton"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Ashma")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Dhumra")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5, 5, 5, 5)),
                    new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Verdana")),
                    new Setter(TemplatedControl.FontSizeProperty, 18d),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Svarna")),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch)
                }
            });

            // On hover, the radar button's template presenter keeps the Ashma background, but its
            // border turns Svarna, its text turns Rajat and the cursor becomes a hand. These
            // values drop back once the pointer leaves.
            styles.Add(new Style
            {
                Selector = Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Class(Selectors.OfType(null, typeof(Button)), "SSRadarButton"), ":pointerover")), typeof(ContentPresenter)),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Ashma")),
                    new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("Svarna")),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("Rajat"))
                }
            });

            // The card does not change its own opacity here. The transition only makes any opacity
            // change on the card fade over 2,000,000 ticks, that is 2,000,000 × 100 ns = 0.2
            // seconds.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(Border)), "SSStrategyCard"),
                Setters =
                {
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromTicks(2000000) }
                    })
                }
            });

            // The overlay starts fully transparent, and its own 0.2-second transition animates the
            // change when the hover style below raises its opacity.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(Border)), "SSStrategyOverlay"),
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0d),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromTicks(2000000) }
                    })
                }
            });

            // While the pointer is over an SSStrategyCard, every SSStrategyOverlay anywhere inside
            // that card goes to 0.65 opacity. With the transition above, the overlay fades in over
            // 0.2 seconds and fades back to 0 when the pointer leaves.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(Selectors.Descendant(Selectors.Class(Selectors.Class(Selectors.OfType(null, typeof(Border)), "SSStrategyCard"), ":pointerover")), typeof(Border)), "SSStrategyOverlay"),
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.65)
                }
            });

            // The play-button text is hidden at opacity 0 until its card is hovered, and it fades
            // with the same 0.2-second transition.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(TextBlock)), "SSPlayButton"),
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0d),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromTicks(2000000) }
                    })
                }
            });

            // While its card is hovered, the play button goes to full opacity, so it appears
            // together with the 0.65 overlay.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(Selectors.Descendant(Selectors.Class(Selectors.Class(Selectors.OfType(null, typeof(Border)), "SSStrategyCard"), ":pointerover")), typeof(TextBlock)), "SSPlayButton"),
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            // An SSTabControl stretches across its container and centres its content. It sets
            // Verdana and Rajat, which the tab items below also use.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(TabControl)), "SSTabControl"),
                Setters =
                {
                    new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Verdana")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Rajat")),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(TabControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
                }
            });

            // Centres the ItemsPresenter, which holds the tab headers, so the strip of tabs sits
            // in the middle instead of at the left.
            styles.Add(new Style
            {
                Selector = Selectors.OfType(Selectors.Descendant(Selectors.Class(Selectors.OfType(null, typeof(TabControl)), "SSTabControl")), typeof(ItemsPresenter)),
                Setters =
                {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)
                }
            });

            // Each tab has 100 pixels of margin on its left and right, so two tabs stand at least
            // 200 pixels apart. Its template is a single rounded ContentPresenter that shows the
            // Header and takes the tab's brushes, corner radius and padding through template
            // bindings. The bottom 1-pixel Dhumra line is the unselected look.
            styles.Add(new Style
            {
                Selector = Selectors.OfType(Selectors.Descendant(Selectors.Class(Selectors.OfType(null, typeof(TabControl)), "SSTabControl")), typeof(TabItem)),
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Rajat")),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5, 5, 5, 5)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(100, 0, 100, 0)),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Dhumra")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                    new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
                    {
                        TargetType = typeof(TabItem),
                        Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(Templates.TabItem, serviceProvider)
                    })
                }
            });

            // The selected tab swaps its colours, showing a Svarna background with Vana text, and
            // its border thickness of 0 removes the underline.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(Selectors.Descendant(Selectors.Class(Selectors.OfType(null, typeof(TabControl)), "SSTabControl")), typeof(TabItem)), ":selected"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Svarna")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Vana")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Svarna")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0))
                }
            });

            // The Not selector makes this match only a hovered tab that is not selected. A hovered
            // selected tab therefore keeps its Svarna background, while any other hovered tab
            // shows Vatika and a hand cursor.
            styles.Add(new Style
            {
                Selector = Selectors.Not(Selectors.Class(Selectors.OfType(Selectors.Descendant(Selectors.Class(Selectors.OfType(null, typeof(TabControl)), "SSTabControl")), typeof(TabItem)), ":pointerover"), Selectors.Class(null, ":selected")),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Vatika")),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                }
            });

            // An SSTextBox has the same underline field look as SSLabel: a Vana background, a
            // bottom-only Dhumra line and centred 14-point Rajat text in Verdana.
            styles.Add(new Style
            {
                Selector = Selectors.Class(Selectors.OfType(null, typeof(TextBox)), "SSTextBox"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Vana")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Dhumra")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5, 5, 5, 5)),
                    new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Verdana")),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Rajat")),
                    new Setter(TextBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });
        }
    }
}
