using System;
using System.IO;

namespace PelroTec.Agent;

internal static class FileClip
{
    /// <summary>The folder for received files under the user's (or with allUsers, the machine's) application data; created when missing.</summary>
    public static string DefaultBaseDir(bool allUsers) => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(allUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData),
        "PelroTec", "Agent", "Dosyalar")).FullName;
}
