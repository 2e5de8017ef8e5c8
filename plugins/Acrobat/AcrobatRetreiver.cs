using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Plugins.Acrobat;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.NoCaching)]
public class AcrobatRetreiver : DocumentRetreiverBase
{
    private string m_lastWindowTitle;
    private DocumentInfo m_lastDocumentInfo;
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "acrobat", StringComparison.OrdinalIgnoreCase);
    }

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        if (m_lastWindowTitle == application.WindowTitle)
        {
            return m_lastDocumentInfo;
        }
        m_lastDocumentInfo = AcrobatInfo();
        m_lastWindowTitle = application.WindowTitle;
        return m_lastDocumentInfo;
    }

    private DocumentInfo AcrobatInfo()
    {
        object acro = null;
        object avDoc = null;
        object pddoc = null;
        object pdDocInfo = null;

        try
        {
            acro = Activator.CreateInstance(Type.GetTypeFromProgID("AcroExch.App"));
            avDoc = InvokeMember(acro, "GetActiveDoc", BindingFlags.InvokeMethod);
            if (avDoc == null)
            {
                ApplicationLog.WriteInfo("Can't get Acrobat Active Document.");
                return null;
            }
            pddoc = InvokeMember(avDoc, "GetPDDoc", BindingFlags.InvokeMethod);
            pdDocInfo = InvokeMember(pddoc, "GetInfo", BindingFlags.InvokeMethod);
            object doctitle = InvokeMember(pdDocInfo, "Title", BindingFlags.GetProperty);

            if (doctitle != null)
            {
                string path = doctitle.ToString();
                if (path.StartsWith("/"))
                {
                    path = path.Substring(1, 1) + ":" + path.Substring(2);
                    path = path.Replace('/', '\\');
                    return new DocumentInfo
                    {
                        DocumentGroupName = Path.GetFileName(path),
                        DocumentName = path,
                        DocumentType = DocumentInfo.FilesystemDocument
                    };
                }
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
        finally
        {
            if (pdDocInfo != null)
                Marshal.ReleaseComObject(pdDocInfo);
            if (pddoc != null)
                Marshal.ReleaseComObject(pddoc);
            if (avDoc != null)
                Marshal.ReleaseComObject(avDoc);
            if (acro != null)
                Marshal.ReleaseComObject(acro);
        }
        return null;
    }

    private static object InvokeMember(object instance, string name, BindingFlags flags, params object[] args) =>
        instance.GetType().InvokeMember(name, flags, null, instance, args);
}
