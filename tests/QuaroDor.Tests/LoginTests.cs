/*
 * Tests the login window: greeting the stored user with their picture, refusing wrong credentials,
 * remembering a correct login, and resetting a forgotten password through the security question.
 * OpenLoginAsync and LogIn are internal so other test classes can reuse them, and each test ends
 * with Ui.CloseAll so the next starts with no windows.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using QuaroDor._02_Views;
using Xunit;

namespace QuaroDor.Tests;

public class LoginTests
{
    /// <summary>
    /// Expects the app's first window to be the login window and waits until its greeting is
    /// filled.
    /// </summary>
    internal static async Task<W040000Login> OpenLoginAsync()
    {
        var login = Assert.IsType<W040000Login>(App.OpenFirstWindow());
        await Ui.Until(() => login.FindControl<Label>("Label01")!.Content?.ToString()?.StartsWith("Hello") == true);
        return login;
    }

    /// <summary>
    /// Types the credentials and clicks login without waiting for the outcome.
    /// </summary>
    internal static void LogIn(W040000Login login, string user, string password)
    {
        login.FindControl<TextBox>("TextBox01")!.Text = user;
        login.FindControl<TextBox>("TextBox02")!.Text = password;
        Ui.Click(login.FindControl<Button>("Button01")!);
    }

    [AvaloniaFact]
    public async Task LaterRunsGreetTheUserRefuseWrongCredentialsAndRememberTheRightOnes()
    {
        Ui.StoreUser();
        // The picture is read from the source tree, five folders above the test output folder, and
        // stored as profile picture bytes.
        using (var picture = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src", "00_Assets", "Images", "Img_07_TempProfile.png")))
        using (var bytes = new MemoryStream())
        {
            picture.CopyTo(bytes);
            Ui.Sql("INSERT INTO Image (ProfilePic) VALUES (@p)", ("@p", bytes.ToArray()));
        }

        var login = await OpenLoginAsync();
        Assert.Equal("Hello, Asha Rao!", login.FindControl<Label>("Label01")!.Content);
        // The stored bytes must load as a bitmap on the login window.
        Assert.IsType<Bitmap>(login.FindControl<Image>("Image01")!.Source);

        LogIn(login, "asha", "wrong");
        await Ui.Until(() => Ui.LastMessage() == "Please enter correct UserID / Password");
        // A refused login leaves the login window shown.
        Assert.True(login.IsVisible);

        // Ticking the remember box before a correct login makes the next login window fill in the
        // user.
        login.FindControl<CheckBox>("CheckBox01")!.IsChecked = true;
        LogIn(login, "asha", "pass1");
        await Ui.Until(() => TestApp.OpenWindows.OfType<W050000Main>().Any() && !login.IsVisible);
        Ui.CloseAll();
        // The password stored before passwords were hashed is hashed once it logged in.
        Assert.NotEqual("pass1", Ui.Sql("SELECT Password FROM LoginID WHERE Login = 'asha'"));

        var again = await OpenLoginAsync();
        await Ui.Until(() => again.FindControl<TextBox>("TextBox01")!.Text == "asha");
        // The remembered password box must not hold the plain password.
        Assert.NotEqual("pass1", again.FindControl<TextBox>("TextBox02")!.Text);
        // Clicking login with only the remembered values is enough to reach the main window.
        Ui.Click(again.FindControl<Button>("Button01")!);
        await Ui.Until(() => TestApp.OpenWindows.OfType<W050000Main>().Any() && !again.IsVisible);
        Ui.CloseAll();
    }

    [AvaloniaFact]
    public async Task ForgottenPasswordIsResetThroughTheSecurityQuestion()
    {
        Ui.StoreUser();
        var login = await OpenLoginAsync();
        // The forgotten password link is a TextBlock named Label03; pressing it opens the reset
        // window.
        Ui.Press(login.FindControl<TextBlock>("Label03")!);
        var reset = Ui.Open<W040100Reset>();
        // The reset window must show the stored user's security question.
        await Ui.Until(() => reset.FindControl<Label>("Label02")!.Content as string == "Name of your First Pet?");

        reset.FindControl<TextBox>("TextBox01")!.Text = "Rex";
        Ui.Click(reset.FindControl<Button>("Button01")!);
        await Ui.Until(() => Ui.LastMessage() == "Reset failed. Please enter the correct answer.");

        reset.FindControl<TextBox>("TextBox01")!.Text = "Bruno";
        Ui.Click(reset.FindControl<Button>("Button01")!);
        // A correct answer reveals the boxes for a new user ID and password.
        await Ui.Until(() => reset.FindControl<TextBox>("TextBox02")!.IsVisible);
        reset.FindControl<TextBox>("TextBox02")!.Text = "asha2";
        reset.FindControl<TextBox>("TextBox03")!.Text = "newpass";
        Ui.Click(reset.FindControl<Button>("Button01")!);
        // Saving the reset opens a new login window.
        await Ui.Until(() => TestApp.OpenWindows.OfType<W040000Login>().Any(w => w != login));
        // The new password must not be stored as typed.
        Assert.NotEqual("newpass", Ui.Sql("SELECT Password FROM LoginID WHERE Login = 'asha2'"));

        var next = Ui.Open<W040000Login>();
        await Ui.Until(() => next.FindControl<Label>("Label01")!.Content?.ToString()?.StartsWith("Hello") == true);
        // Logging in with the new user ID and password must reach the main window.
        LogIn(next, "asha2", "newpass");
        await Ui.Until(() => TestApp.OpenWindows.OfType<W050000Main>().Any());
        Ui.CloseAll();
    }
}
