using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The add-in is loaded and run by the stand-in host's own code; its message boxes are real and are
// answered as a user would. One class, so that no two dialogs are open at once.
public class FlattenLayersTests
{
    private const string Command = "RCAddInFlattenLayers";

    // Runs the host on the layers, answering every dialog with answer; returns the host's output and
    // the number of buttons of each dialog shown.
    private static string Run(string layers, List<int> dialogs, DialogResult answer, params string[] commands)
    {
        string addIn = typeof(FlattenLayersTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AddIn").Value;
        string file = Path.GetTempFileName();
        File.WriteAllText(file, layers);
        var output = new StringWriter();
        using (var timer = new Timer { Interval = 100 })
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    dialogs.Add(form.Controls.OfType<Button>().Count());
                    form.DialogResult = answer;
                }
            };
            timer.Start();
            CadHost.Program.Run(new[] { addIn, file }.Concat(commands).ToArray(), output);
        }
        File.Delete(file);
        return output.ToString();
    }

    [Fact]
    public void StartupRegistersTheCommandAndShutdownRemovesIt()
    {
        string output = Run("A\n", new List<int>(), DialogResult.OK);
        Assert.Equal("Macro commands:\n  " + Command + ": Flatten Layers\nLayers:\nA\nMacro commands after shutdown:\n", output);
        // After shutdown the add-in's resolver answers no lookup, here one that no file satisfies.
        Assert.Throws<FileNotFoundException>(() => Assembly.Load("RCAddInFlattenLayersCS, Culture=ja-JP"));
    }

    [Fact]
    public void JapaneseDisplayNameComesFromTheSatelliteThroughTheAddInsResolver()
    {
        CultureInfo culture = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
        try
        {
            Assert.Contains("  " + Command + ": レイヤー階層の解除\n", Run("A\n", new List<int>(), DialogResult.OK));
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Fact]
    public void FlattenAnsweredOkMovesEveryPlainLayerToTheTopInOrder()
    {
        var dialogs = new List<int>();
        string output = Run("Base\nG1/\n  A\n  Sub/\n    B\n  Empty/\n  C\nOnlyEmpty/\n  E1/\n  E2/\n    E3/\nD\n", dialogs, DialogResult.OK, Command);
        Assert.Contains("Layers:\nBase\nA\nB\nC\nD\nMacro", output);
        Assert.Equal(new[] { 2 }, dialogs);
    }

    [Theory]
    [InlineData("A\nB\n", 1)]                  // no group layer: a warning
    [InlineData("A\nG/\n  H/\n    A\n", 1)]    // a plain layer name used twice: a warning
    [InlineData("A\nG/\n  B\n", 2)]            // the confirmation, answered Cancel
    public void OneDialogAndNoChange(string layers, int buttons)
    {
        var dialogs = new List<int>();
        string output = Run(layers, dialogs, DialogResult.Cancel, Command);
        Assert.Contains("Layers:\n" + layers + "Macro", output);
        Assert.Equal(new[] { buttons }, dialogs);
    }
}
