using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using Host;
using QuameLix.ControlLibrary;
using Services;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The services stand-in, started once in-process on a free loopback port with the add-ins' settings pointed at
	/// it, and a host stand-in session per test, with a hidden main window and its own profile file.
	/// </summary>
	public class HostFixture : IDisposable
	{
		public static readonly ServiceHost Services = StartServices();

		static ServiceHost StartServices()
		{
			var services = ServiceHost.Start();
			foreach (var setting in services.Settings)
				Environment.SetEnvironmentVariable(setting.Key, setting.Value);
			return services;
		}

		public readonly AddinHost Host;
		public readonly HostSession Session;
		readonly string profile = Path.GetTempFileName();

		public HostFixture()
		{
			Host = new AddinHost(profile) { MainForm = new Form { Text = "Host" } };
			Session = new HostSession(Host);
			frmMessageBox.AutoAnswer = (text, buttons) => DialogResult.OK;
			lock (frmMessageBox.Shown) frmMessageBox.Shown.Clear();
		}

		/// <summary>The add-ins as the host stand-in loads them from the tests' folder.</summary>
		public static BriviRa.Quamelix.AddinFramework.Classes.AddinLibraryList Addins() => global::Host.Program.LoadAddins(Path.GetDirectoryName(typeof(HostFixture).Assembly.Location));

		/// <summary>The add-in's form type as the host stand-in loads it from its folder.</summary>
		public static Type FormType(string menuName)
		{
			var lib = Addins().First(l => l.DescriptiveName == menuName);
			return global::Host.Program.FormTypeOf(lib);
		}

		/// <summary>Adds a channel of the form type as the user would: the form opens, the steps run, OK saves (unless the steps closed it).</summary>
		public HostChannel AddChannel(Type formType, Action<Form> steps)
		{
			Session.PropsShown = props =>
			{
				steps(props);
				if (!props.IsDisposed) Click(props, "btnOK");
			};
			return Session.AddChannel(formType);
		}

		/// <summary>Goes live, answering the pre-stream page with the given start-broadcast parameters.</summary>
		public LiveStream GoLive(HostChannel channel, string page)
		{
			AnswerNextPage("start-broadcast", page);
			return Session.GoLive(channel);
		}

		/// <summary>Clicks a button of a form by its name.</summary>
		public static void Click(Form form, string button) => ((Button)form.Controls.Find(button, true).Single()).PerformClick();

		public static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

		/// <summary>Answers the next page that loads with the call, as the page would send it.</summary>
		public static void AnswerNextPage(string method, string query)
		{
			Action<CefForm> handler = null;
			handler = page =>
			{
				if (page.Page == "externalBrowserLoginLoader.html") return;
				CefForm.PageLoaded -= handler;
				page.BeginInvoke((Action)(() => page.SendPageCall(method, query)));
			};
			CefForm.PageLoaded += handler;
			pending.Add(() => CefForm.PageLoaded -= handler);
		}

		/// <summary>Answers a test left waiting (its page or dialog never came): they end with the test.</summary>
		static readonly List<Action> pending = new List<Action>();

		/// <summary>Runs the action once on the first dialog of this type name that the add-in shows (on the UI thread).</summary>
		public static void WhenShown(string formType, Action<Form> action)
		{
			var timer = new Timer { Interval = 50 };
			timer.Tick += (s, e) =>
			{
				var form = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == formType && x.Visible);
				if (form == null) return;
				timer.Dispose();
				action(form);
			};
			timer.Start();
			pending.Add(timer.Dispose);
		}

		/// <summary>GETs an address of the services stand-in.</summary>
		public static string Get(string path)
		{
			using (var web = new WebClient()) return web.DownloadString(Services.BaseUrl + path);
		}

		/// <summary>The code an authorize address of the services stand-in redirects with (the redirect not followed), as the host's own sign-in gets it.</summary>
		public static string AuthorizationCode(string path)
		{
			var request = (HttpWebRequest)WebRequest.Create(Services.BaseUrl + path);
			request.AllowAutoRedirect = false;
			using (var response = request.GetResponse())
				return System.Web.HttpUtility.ParseQueryString(new Uri(new Uri(Services.BaseUrl), response.Headers["Location"]).Query)["code"];
		}

		public static string[] Messages() { lock (frmMessageBox.Shown) return frmMessageBox.Shown.ToArray(); }

		public void Dispose()
		{
			pending.ForEach(end => end());
			pending.Clear();
			Host.MainForm.Dispose();
			File.Delete(profile);
		}
	}
}
