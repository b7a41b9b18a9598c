using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using QuaroDor._01_Classes;
using QuaroDor._03_ViewModels;
using System;

namespace QuaroDor._02_Views
{
    public partial class W050417OiTable : Window
    {
        //-------------------------------------------------------
        // @info: Constructor
        // @param: none
        // @return: none
        //-------------------------------------------------------
        public W050417OiTable()
        {
            // @info: Initializes the components of the window

            // @info: Handles XAML parsing errors gracefully
            // @note: Catch any runtime exceptions that are unhandled by the XAML parser to prevent app crashes
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("InitializeComponent() failed: " + ex.ToString());
            }

            InitializeComponent(false);
        }
    }
}
