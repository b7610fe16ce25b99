// Stand-in for the document server's client wrapper, over a local folder as the datasource: the
// environment variable PW_DATASOURCE names the folder (unset or missing: the connection is lost).
// Projects are its sub-folders, numbered from 1 in the order of their paths ignoring case;
// documents are the files of a project, numbered from 1 in the order of their names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

public static class PWWrapper
{
    public enum DocumentProperty
    {
        PW_DPN_DOCNO
    }

    public enum FetchDocumentFlags
    {
        PW_FETCH_READONLY
    }

    private static List<int> s_selection = new List<int>();

    private static string Datasource
    {
        get { return Environment.GetEnvironmentVariable("PW_DATASOURCE"); }
    }

    private static string Root
    {
        get { return Path.GetFullPath(Datasource).TrimEnd('/', '\\'); }
    }

    private static string Relative(string path)
    {
        return path.Replace('\\', '/').Trim('/');
    }

    private static List<string> Projects()
    {
        return Directory.GetDirectories(Root, "*", SearchOption.AllDirectories)
            .Select(d => Relative(d.Substring(Root.Length)))
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string ProjectFolder(int projectId)
    {
        List<string> projects = Projects();
        return projectId > 0 && projectId <= projects.Count ? Path.Combine(Root, projects[projectId - 1]) : null;
    }

    private static List<string> Documents(string folder)
    {
        return Directory.GetFiles(folder).OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static bool aaApi_Initialize(int unused)
    {
        return true;
    }

    public static bool aaApi_IsConnectionLost()
    {
        return string.IsNullOrEmpty(Datasource) || !Directory.Exists(Datasource);
    }

    /// <summary>
    /// The number of the project folder at that path below the datasource, ignoring case; 0 if none.
    /// </summary>
    public static int GetProjectNoFromPathNoCase(string path)
    {
        if (aaApi_IsConnectionLost())
        {
            return 0;
        }
        return Projects().FindIndex(p => string.Equals(p, Relative(path), StringComparison.OrdinalIgnoreCase)) + 1;
    }

    /// <summary>
    /// Selects the project's documents of that file name; returns how many were selected.
    /// </summary>
    public static int aaApi_SelectDocumentsByNameProp(int projectId, string name, string unused1, string unused2, string unused3)
    {
        string folder = aaApi_IsConnectionLost() ? null : ProjectFolder(projectId);
        List<string> documents = folder == null ? new List<string>() : Documents(folder);
        s_selection = Enumerable.Range(1, documents.Count)
            .Where(i => string.Equals(Path.GetFileName(documents[i - 1]), name, StringComparison.OrdinalIgnoreCase)).ToList();
        return s_selection.Count;
    }

    public static int aaApi_GetDocumentNumericProperty(DocumentProperty property, int row)
    {
        return row >= 0 && row < s_selection.Count ? s_selection[row] : 0;
    }

    /// <summary>
    /// A file dialog over the datasource; the chosen file gives the project and document numbers.
    /// </summary>
    public static bool aaApi_SelectDocumentDlg(IntPtr owner, string title, int flags, ref int projectId, ref int documentId)
    {
        using (OpenFileDialog dialog = new OpenFileDialog { Title = title, InitialDirectory = Root })
        {
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return false;
            }
            string file = Path.GetFullPath(dialog.FileName);
            string folder = Path.GetDirectoryName(file);
            int project = folder.StartsWith(Root + Path.DirectorySeparatorChar) ? GetProjectNoFromPathNoCase(folder.Substring(Root.Length)) : 0;
            if (project == 0)
            {
                return false;
            }
            projectId = project;
            documentId = Documents(folder).IndexOf(file) + 1;
            return true;
        }
    }

    /// <summary>
    /// Copies the document into the working folder (pw_working in the temp folder), read-only when
    /// asked, and returns the copy's path.
    /// </summary>
    public static bool CopyOutDocument(int projectId, int documentId, bool unused, FetchDocumentFlags flags, ref string fileName)
    {
        string folder = aaApi_IsConnectionLost() ? null : ProjectFolder(projectId);
        List<string> documents = folder == null ? new List<string>() : Documents(folder);
        if (documentId < 1 || documentId > documents.Count)
        {
            return false;
        }
        string working = Path.Combine(Path.GetTempPath(), "pw_working", Projects()[projectId - 1]);
        Directory.CreateDirectory(working);
        string copy = Path.Combine(working, Path.GetFileName(documents[documentId - 1]));
        if (File.Exists(copy))
        {
            File.SetAttributes(copy, FileAttributes.Normal);
        }
        File.Copy(documents[documentId - 1], copy, true);
        if (flags == FetchDocumentFlags.PW_FETCH_READONLY)
        {
            File.SetAttributes(copy, FileAttributes.ReadOnly);
        }
        fileName = copy;
        return true;
    }

    /// <summary>
    /// The client's install folder: the folder of this assembly.
    /// </summary>
    public static string GetProjectWisePath()
    {
        return Path.GetDirectoryName(typeof(PWWrapper).Assembly.Location);
    }
}
