/*
 * Runs the first-run setup wizard headlessly through its steps: user details, login ID, security
 * question, broker and a further broker, each a view inside W030000Setup shown in turn. The tests
 * check the rows each step writes to SQLite and that a partly finished setup reopens the wizard.
 * They also check that a failed save keeps the security step on screen and that empty fields are
 * refused without storing anything. Each test starts from Ui.ClearUser.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using QuaroDor._01_Classes;
using QuaroDor._02_Views;
using Xunit;

namespace QuaroDor.Tests;

public class SetupWizardTests
{
    [AvaloniaFact]
    public async Task FirstRunWalksTheWizardFromUserToBrokerAndOpensTheDashboard()
    {
        Ui.ClearUser();
        // With no user stored, the first window opened is the wizard rather than the login.
        var setup = Assert.IsType<W030000Setup>(App.OpenFirstWindow());
        var version = Ui.Open<W010100VersionUpdate>().FindControl<Label>("Label02")!;
        // The version window fills its label asynchronously, and only the label's prefix is
        // checked.
        await Ui.Until(() => version.Content?.ToString()?.StartsWith("Version: 1.0.0 | Updated On: ") == true);

        var user = setup.FindControl<W030100UserSetup>("UserSetupView")!;
        user.FindControl<TextBox>("TextBox01")!.Text = "Asha Rao";
        user.FindControl<TextBox>("TextBox02")!.Text = "MX1001";
        Ui.Click(user.FindControl<Button>("Button02")!);
        var createId = setup.FindControl<W030200CreateId>("CreateIdView")!;
        await Ui.Until(() => createId.IsVisible);
        Assert.Equal("MX1001", Ui.Sql("SELECT MimenexID FROM SetUp WHERE FullName = 'Asha Rao'"));
        // The user step also stores a non-empty profile picture, although the test supplies none.
        Assert.Equal(1L, Ui.Sql("SELECT COUNT(*) FROM Image WHERE length(ProfilePic) > 0"));

        createId.FindControl<TextBox>("TextBox01")!.Text = "asha";
        createId.FindControl<TextBox>("TextBox02")!.Text = "abc";
        Ui.Click(createId.FindControl<Button>("Button01")!);
        // A three-character password is refused with this message; four characters is the shortest
        // accepted.
        await Ui.Until(() => Ui.LastMessage() == "Password must be at least 4 characters long.");
        createId.FindControl<TextBox>("TextBox02")!.Text = "abcd";
        Ui.Click(createId.FindControl<Button>("Button01")!);
        var security = setup.FindControl<W030300Security>("SecurityView")!;
        await Ui.Until(() => security.IsVisible);
        var stored = (string)Ui.Sql("SELECT Password FROM LoginID WHERE Login = 'asha'")!;
        // The password is stored as a hash that PasswordHash.Verify accepts, not as the typed
        // text.
        Assert.NotEqual("abcd", stored);
        Assert.True(PasswordHash.Verify("abcd", stored));

        // Index 2 selects the question whose stored answer is checked below.
        security.FindControl<ComboBox>("ComboBox01")!.SelectedIndex = 2;
        security.FindControl<TextBox>("TextBox01")!.Text = "Bruno";
        security.FindControl<CheckBox>("CheckBox01")!.IsChecked = true;
        Ui.Click(security.FindControl<Button>("Button01")!);
        var broker = setup.FindControl<W030400Broker>("BrokerView")!;
        await Ui.Until(() => broker.IsVisible);
        Assert.Equal("Bruno", Ui.Sql("SELECT Answer FROM Security WHERE Question = 'Name of your First Pet?'"));
        // Ticking the checkbox stores Yes in the biometrics row with ID 1.
        Assert.Equal("Yes", Ui.Sql("SELECT Status FROM RememberBiometrics WHERE ID = 1"));

        broker.FindControl<TextBox>("TextBox01")!.Text = "Zerodha";
        broker.FindControl<TextBox>("TextBox02")!.Text = "250000";
        // The capital field reformats itself as rupees with Indian digit grouping, so 250000
        // becomes 2,50,000.00.
        await Ui.Until(() => broker.FindControl<TextBox>("TextBox02")!.Text == "₹ 2,50,000.00");
        Ui.Click(broker.FindControl<Button>("Button01")!);
        var another = setup.FindControl<W030500AnoBroker>("AnoBrokerView")!;
        await Ui.Until(() => another.IsVisible);
        Assert.Equal(250000.0, Ui.Sql("SELECT Capital FROM BrokerIND WHERE Name = 'Zerodha'"));
        // The broker's capital is also opened as an account with zero net profit.
        Assert.Equal(250000.0, Ui.Sql("SELECT Capital FROM AccountIND WHERE Name = 'Zerodha' AND NetProfit = 0"));

        // Button01 of the further-broker step returns to the broker step; the test then shows the
        // further step again and finishes with Button02.
        Ui.Click(another.FindControl<Button>("Button01")!);
        await Ui.Until(() => broker.IsVisible);
        setup.ShowOnly(another);
        Ui.Click(another.FindControl<Button>("Button02")!);
        // The main window opens asynchronously, so the test waits for it before fetching it.
        await Ui.Until(() => TestApp.OpenWindows.OfType<W050000Main>().Any());
        var main = Ui.Open<W050000Main>();
        await Ui.Until(() => main.FindControl<W050100Dashboard>("DashboardView")!.IsVisible && !setup.IsVisible);
        Ui.CloseAll();
    }

    [AvaloniaFact]
    public void AWizardLeftBeforeItsSecurityQuestionOpensAgainInsteadOfTheLogin()
    {
        Ui.ClearUser();
        // Rows exist for the first two steps but none for the security question, so the setup
        // still counts as unfinished.
        Ui.Sql("INSERT INTO SetUp (FullName, MimenexID) VALUES ('Asha Rao', 'MX1001')");
        Ui.Sql("INSERT INTO LoginID (Login, Password) VALUES ('asha', 'abcd')");
        Assert.IsType<W030000Setup>(App.OpenFirstWindow());
        Ui.CloseAll();
    }

    [AvaloniaFact]
    public async Task TheSecurityStepStaysWhenItsAnswerCannotBeSaved()
    {
        Ui.ClearUser();
        var setup = new W030000Setup();
        setup.Show();
        var security = setup.FindControl<W030300Security>("SecurityView")!;
        setup.ShowOnly(security);
        security.FindControl<ComboBox>("ComboBox01")!.SelectedIndex = 2;
        security.FindControl<TextBox>("TextBox01")!.Text = "Bruno";
        // The trigger aborts every insert into Security with a disk error; finally drops it so
        // later tests can store answers.
        Ui.Sql("CREATE TRIGGER SecurityFails BEFORE INSERT ON Security BEGIN SELECT RAISE(ABORT, 'disk I/O error'); END");
        try
        {
            Ui.Click(security.FindControl<Button>("Button01")!);
            await Ui.Until(() => Ui.LastMessage()?.StartsWith("An error occurred: ") == true);
            // The extra wait gives any step change time to happen, so seeing the step still
            // visible afterwards means it stayed.
            await Task.Delay(1500);
            Assert.True(security.IsVisible);
            Assert.False(setup.FindControl<W030400Broker>("BrokerView")!.IsVisible);
        }
        finally
        {
            Ui.Sql("DROP TRIGGER SecurityFails");
        }
        Ui.CloseAll();
    }

    [AvaloniaFact]
    public async Task EachStepRefusesAnEmptyFieldWithTheValidationFlash()
    {
        Ui.ClearUser();
        var setup = new W030000Setup();
        setup.Show();
        foreach (var (view, button, field) in new (string, string, string)[]
                 {
                     ("UserSetupView", "Button02", "TextBox01"), ("CreateIdView", "Button01", "TextBox01"),
                     ("SecurityView", "Button01", "TextBox01"), ("BrokerView", "Button01", "TextBox01")
                 })
        {
            var step = setup.FindControl<UserControl>(view)!;
            setup.ShowOnly(step);
            // Choosing a question leaves the empty answer as the only missing input on the
            // security step.
            if (step is W030300Security) step.FindControl<ComboBox>("ComboBox01")!.SelectedIndex = 1;
            var box = step.FindControl<TextBox>(field)!;
            box.Text = "";
            Ui.Click(step.FindControl<Button>(button)!);
            // The flash is detected as a solid background brush with a red component above 150.
            await Ui.Until(() => box.Background is ISolidColorBrush { Color.R: > 150 });
            // After the flash has had time to pass, the step must still be the one shown.
            await Task.Delay(700);
            Assert.True(step.IsVisible);
        }

        // Summing the four tables' row counts proves no step stored anything.
        Assert.Equal(0L, Ui.Sql("SELECT (SELECT COUNT(*) FROM SetUp) + (SELECT COUNT(*) FROM LoginID) + (SELECT COUNT(*) FROM Security) + (SELECT COUNT(*) FROM BrokerIND)"));
        Ui.CloseAll();
    }
}
