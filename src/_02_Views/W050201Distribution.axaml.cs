/*
 * Shows one of sixteen bundled images in a window, picked by the number in
 * App.GlobalVariables.Distribution once the window has loaded. The number is mapped to a file
 * name, and that file is opened from the app's assets and decoded into a Bitmap for Image01. An
 * unmapped number shows a message box, and a load failure is logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views;

public partial class W050201Distribution : Window
{
    public W050201Distribution()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The shared value is read once at load time, so a later change to it is not reflected in this
    /// window.
    /// </summary>
    private void Control_OnLoaded(object sender, RoutedEventArgs e)
    {
        SetImage(App.GlobalVariables.Distribution);
    }

    private void SetImage(int caseNumber)
    {
        var imageMap = new Dictionary<int, string>
        {
            { 1, "Img_31_Auto.png" },
            { 2, "Img_32_Bank.png" },
            { 3, "Img_33_Cement.png" },
            { 4, "Img_34_Chemical.png" },
            { 5, "Img_35_Consumer.png" },
            { 6, "Img_36_Financial.png" },
            { 7, "Img_37_FMCG.png" },
            { 8, "Img_38_Healthcare.png" },
            { 9, "Img_39_IT.png" },
            { 10, "Img_40_Media.png" },
            { 11, "Img_41_Metal.png" },
            { 12, "Img_42_OilGas.png" },
            { 13, "Img_43_Pharma.png" },
            { 14, "Img_44_Private.png" },
            { 15, "Img_45_PSU.png" },
            { 16, "Img_46_Realty.png" },
        };

        // Only keys 1 through 16 are mapped; 0, negatives or anything above 16 take the
        // message-box path.
        if (imageMap.TryGetValue(caseNumber, out var fileName))
        {
            try
            {
                // A missing or undecodable asset throws from the loader or the Bitmap constructor
                // and is caught below, leaving the image unchanged.
                Image01.Source = LoadImageFromAssets(fileName);
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Error loading image", ex);
            }
        }
        else
        {
            MessageBoxHelper.Show("Unable to find image", false);
        }
    }

    private Bitmap LoadImageFromAssets(string fileName)
    {
        var uri = new Uri($"avares://QuaroDor/00_Assets/Images/{fileName}");
        // The stream is disposed when the method returns, after the Bitmap has been built from it.
        using var stream = AssetLoader.Open(uri);
        return new Bitmap(stream);
    }
} 
