/*
 * These tests run DIMARRANGEHELP and DIMARRANGEABOUT on an empty drawing and check the command
 * output against the Messages strings. Files are looked up beside the plug-in assembly. The about
 * test uses a timer on the message loop to catch the modal form, read its rows and click the
 * notices link while the form is open. The command is then checked for a closing result of OK.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DimensionArranger.AutoCAD;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace Tests;
using Messages = DimensionArranger.AutoCAD.Messages;

// DIMARRANGEHELP and DIMARRANGEABOUT: the files shipped beside the plug-in and the about dialog.
public class HelpAboutTests
{
	/// <summary>
	/// The help page and the notices files are resolved against the folder of the loaded assembly.
	/// </summary>
	private static readonly string PluginFolder = Path.GetDirectoryName(typeof(AutoCadCommands).Assembly.Location);

	[Fact]
	public void HelpOpensTheShippedPageThroughTheShell()
	{
		string output = CommandRun.Run(CommandRun.Drawing(""), "DIMARRANGEHELP");

		// With no handler for the page the shell's reason is printed; with one, nothing is.
		Assert.True(output == "" || output.StartsWith(Messages.CouldNotOpen + Messages.HelpResourceName + Messages.ColonSeparator), output);
	}

	[Fact]
	public void MissingHelpPagePrintsHelpNotFoundWithItsPath()
	{
		string help = Path.Combine(PluginFolder, Messages.HelpFileName);
		// The page is renamed away for this test and renamed back in finally, so the later tests
		// still find it.
		File.Move(help, help + ".away");
		try
		{
			// The output must be exactly HelpNotFound followed by the full path, with no other
			// text.
			Assert.Equal(Messages.HelpNotFound + help, CommandRun.Run(CommandRun.Drawing(""), "DIMARRANGEHELP"));
		}
		finally
		{
			File.Move(help + ".away", help);
		}
	}

	[Fact]
	public void AboutShowsItsRowsAndClosesWithOk()
	{
		Form? about = null;
		string[]? rows = null;
		using Timer look = new() { Interval = 10 };
		look.Tick += delegate
		{
			// The first open form is taken as the about dialog, and later ticks do nothing once it
			// has been found.
			if (about != null || System.Windows.Forms.Application.OpenForms.Count == 0)
				return;
			about = System.Windows.Forms.Application.OpenForms[0];
			Control.ControlCollection controls = about.Controls[0].Controls;
			// A LinkLabel row is its text, a space and the first link's data, and a final row
			// records whether the PictureBox has an image.
			rows = controls.OfType<Label>().Select(l => l is LinkLabel link ? l.Text + " " + link.Links[0].LinkData : l.Text)
				.Append(controls.OfType<PictureBox>().Single().Image == null ? "no logo" : "logo").ToArray();
			LinkLabel notices = controls.OfType<LinkLabel>().Last();
			// OnLinkClicked is protected, so it is invoked through reflection to raise the same
			// event a user's click would.
			typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
				.Invoke(notices, new object[] { new LinkLabelLinkClickedEventArgs(notices.Links[0]) });
		};
		look.Start();

		string output = CommandRun.Run(CommandRun.Drawing(""), "DIMARRANGEABOUT", "OK\n");

		// If the timer never found the form, about stays null and this assertion fails.
		Assert.Equal(DialogResult.OK, about?.DialogResult);
		Assert.Equal(new[]
		{
			Messages.ProductName, Messages.LicensedTo,
			Messages.WebsiteText + " " + Messages.WebsiteUrl,
			Messages.SupportLinkText + " " + Messages.SupportMailto,
			Messages.PrivacyPolicy + " " + Path.Combine(PluginFolder, Messages.PrivacyPolicyFileName),
			Messages.ThirdPartyNotices + " " + Path.Combine(PluginFolder, Messages.ThirdPartyNoticesFileName),
			"logo",
		}, rows);
		Assert.True(File.Exists(Path.Combine(PluginFolder, Messages.PrivacyPolicyFileName)) && File.Exists(Path.Combine(PluginFolder, Messages.ThirdPartyNoticesFileName)));
		// The notices link opens through the shell, or its own failure is printed with the reason.
		Assert.StartsWith(Messages.AboutHeader, output);
		// What follows the header is whatever opening the notices link printed.
		string opened = output.Substring(Messages.AboutHeader.Length);
		Assert.True(opened == "" || opened.StartsWith(Messages.CouldNotOpen + Messages.CouldNotOpenThirdPartyNoticesAt + Messages.ColonSeparator), opened);
	}
}
