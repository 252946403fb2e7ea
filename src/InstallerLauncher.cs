/*
 * Runs an installer package that is embedded as a resource in this executable, so a single file
 * can install or uninstall the product. Main first picks a display language from the UI culture,
 * falling back to English when no matching transform resource exists. For an install, it extracts
 * the package and any language transform into a new folder under the temp directory. For an
 * uninstall, it reads the embedded product code instead. Any further arguments are forwarded to
 * msiexec, and its exit code is returned. Any failure shows a localized message box, and the
 * extracted folder is removed afterwards.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

internal static class InstallerLauncher
{
    /// <summary>
    /// Maps a culture name to one of the five supported language codes, or "en". An unknown culture
    /// name raises CultureNotFoundException, which is an ArgumentException, so it also yields "en".
    /// </summary>
    internal static string SelectLanguage(string cultureName)
    {
        try
        {
            string language = CultureInfo.GetCultureInfo(cultureName).TwoLetterISOLanguageName;
            if (language == "de" || language == "fr" || language == "es" || language == "pt" || language == "nl") return language;
        }
        catch (ArgumentException)
        {
        }
        return "en";
    }

    /// <summary>
    /// Keeps a language only if a "language.&lt;code&gt;" transform resource is embedded, so the
    /// install step never asks for a resource that is absent.
    /// </summary>
    internal static string AvailableLanguage(string language)
    {
        return language == "en" || Assembly.GetExecutingAssembly().GetManifestResourceInfo("language." + language) != null ? language : "en";
    }

    /// <summary>
    /// Quotes one argument by the Windows command-line rules. Backslashes are counted and written
    /// only once the next character is known. Before a quote they are doubled plus one, so a\"b
    /// becomes "a\\\"b". Trailing ones are doubled before the closing quote, so C:\dir\ becomes
    /// "C:\dir\\".
    /// </summary>
    internal static string Quote(string value)
    {
        StringBuilder result = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char character in value)
        {
            if (character == '\\')
            {
                backslashes++;
                continue;
            }
            result.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
            result.Append(character);
            backslashes = 0;
        }
        return result.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Uses msiexec property syntax, where an embedded quote is doubled: NAME and a"b give
    /// NAME="a""b".
    /// </summary>
    internal static string MsiProperty(string name, string value)
    {
        return name + "=\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Passes simple switches such as /qn through unchanged. Text like INSTALLDIR=C:\Program Files
    /// becomes a quoted property. Anything else, including switches with spaces, is quoted as a
    /// whole.
    /// </summary>
    internal static string MsiArgument(string value)
    {
        if (value.StartsWith("/", StringComparison.Ordinal) && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
        int separator = value.IndexOf('=');
        return separator > 0 && !value.StartsWith("/", StringComparison.Ordinal)
            ? MsiProperty(value.Substring(0, separator), value.Substring(separator + 1))
            : Quote(value);
    }

    /// <summary>
    /// FileMode.CreateNew refuses to overwrite an existing file. A missing resource throws, which
    /// Main turns into the error dialog.
    /// </summary>
    private static void Extract(string resource, string path)
    {
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        {
            if (input == null) throw new InvalidDataException("Missing installer resource: " + resource);
            using (Stream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
            }
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        string temporaryDirectory = null;
        string language = "en";
        try
        {
            try
            {
                // The language is resolved before anything else can fail, so the error message
                // below can use it.
                language = AvailableLanguage(SelectLanguage(CultureInfo.CurrentUICulture.Name));
            }
            catch (CultureNotFoundException)
            {
            }
            StringBuilder arguments = new StringBuilder();
            bool uninstall = args.Length > 0 && String.Equals(args[0], "uninstall", StringComparison.OrdinalIgnoreCase);
            if (uninstall)
            {
                using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("product-code")))
                    arguments.Append("/x ").Append(Quote(reader.ReadToEnd().Trim()));
            }
            else
            {
                // The GUID in "N" format gives each run its own folder name.
                temporaryDirectory = Path.Combine(Path.GetTempPath(), "whereismyvelobox-setup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temporaryDirectory);
                string package = Path.Combine(temporaryDirectory, "main.msi");
                Extract("installer.msi", package);
                arguments.Append("/i ").Append(Quote(package));
                // English uses the base package as is, so no transform is extracted.
                if (language != "en")
                {
                    string transform = Path.Combine(temporaryDirectory, language + ".mst");
                    Extract("language." + language, transform);
                    arguments.Append(" ").Append(MsiProperty("TRANSFORMS", transform)).Append(" TRANSFORMSSECURE=1");
                }
            }
            // After "uninstall", only the arguments that follow it are forwarded.
            for (int index = uninstall ? 1 : 0; index < args.Length; index++) arguments.Append(" ").Append(MsiArgument(args[index]));
            ProcessStartInfo startInfo = new ProcessStartInfo();
            // A full path into the system directory means msiexec is not looked up through the
            // search path.
            startInfo.FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            startInfo.Arguments = arguments.ToString();
            startInfo.UseShellExecute = false;
            using (Process installer = Process.Start(startInfo))
            {
                installer.WaitForExit();
                return installer.ExitCode;
            }
        }
        catch (Exception exception)
        {
            string message;
            switch (language)
            {
                case "de":
                    message = "Das Installationsprogramm konnte nicht gestartet werden.";
                    break;
                case "fr":
                    message = "Le programme d’installation n’a pas pu être démarré.";
                    break;
                case "es":
                    message = "No se ha podido iniciar el instalador.";
                    break;
                case "pt":
                    message = "Não foi possível iniciar o instalador.";
                    break;
                case "nl":
                    message = "Het installatieprogramma kon niet worden gestart.";
                    break;
                default:
                    message = "The installer could not be started.";
                    break;
            }
            MessageBox.Show(message + "\n\n" + exception.Message, "whereismyvelobox Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // 1603 is the Windows Installer code for a fatal install failure.
            return 1603;
        }
        finally
        {
            if (temporaryDirectory != null)
            {
                // Deletes only a folder whose direct parent is the temp root. The trailing
                // separator of GetTempPath is trimmed so that it compares equal to
                // GetDirectoryName. Delete errors are ignored, so the folder may remain.
                string parent = Path.GetDirectoryName(Path.GetFullPath(temporaryDirectory));
                string temporaryRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
                if (String.Equals(parent, temporaryRoot, StringComparison.OrdinalIgnoreCase))
                {
                    try { Directory.Delete(temporaryDirectory, true); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
    }
}
