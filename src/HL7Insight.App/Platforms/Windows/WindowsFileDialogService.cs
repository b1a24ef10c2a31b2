/*
 * Shows the Windows common open and save dialogs through hand-declared COM interfaces and reports
 * each result as a PickOutcome. Every dialog call goes onto the MAUI UI thread through
 * RunOnUiThreadAsync, and Guarded turns any exception there into a Failed outcome, so the returned
 * task always completes. ShowOpen and ShowSave create the dialog, set its options and show it
 * owned by the app's first window. They then read the chosen shell items as file-system paths and
 * release every COM object they obtained. SaveFileAsync then copies the caller's stream to the
 * chosen path off the UI thread.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using HL7Insight.App.Services;
using Microsoft.Maui.Dispatching;
using WinRT.Interop;

namespace HL7Insight.App.Platforms.Windows;

/// <summary>
/// Native folder/file pickers on Windows, via the Common Item Dialog (IFileDialog) family.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsFileDialogService : IFileDialogService
{
    /// <summary>
    /// Asks ShowOpen for a single existing folder and returns its path, or Cancelled.
    /// </summary>
    public Task<PickOutcome> PickFolderAsync(string title, CancellationToken ct = default)
        => RunOnUiThreadAsync(() => ShowOpen(title, pickFolders: true, allowMultiple: false));

    /// <summary>
    /// With allowMultiple false the outcome holds one path; with true it holds the list gathered in
    /// ShowOpen.
    /// </summary>
    public Task<PickOutcome> PickFilesAsync(string title, bool allowMultiple, CancellationToken ct = default)
        => RunOnUiThreadAsync(() => ShowOpen(title, pickFolders: false, allowMultiple: allowMultiple));

    public async Task<PickOutcome> SaveFileAsync(string suggestedFileName, Stream content, CancellationToken ct = default)
    {
        // The dialog needs the UI thread; the write does not, and a multi-megabyte export on
        // the UI thread would read as a hang even after the dialog is gone.
        var outcome = await RunOnUiThreadAsync(() => ShowSave(suggestedFileName)).ConfigureAwait(false);
        // A cancelled or failed dialog yields an outcome with no path; it is passed back unchanged
        // and no file is created.
        if (outcome.Path is not { } path) return outcome;

        try
        {
            // File.Create creates or truncates the file without asking, relying on the dialog's
            // overwrite prompt for consent.
            await using var file = File.Create(path);
            // Rewinds a seekable stream so content the caller already read is still exported in
            // full; a non-seekable stream is copied from its current position.
            if (content.CanSeek) content.Position = 0;
            // Cancelling ct during the copy raises OperationCanceledException, which is handled
            // below.
            await content.CopyToAsync(file, ct).ConfigureAwait(false);
            return PickOutcome.Picked(path);
        }
        catch (OperationCanceledException)
        {
            // A cancelled copy is reported the same way as dismissing the dialog.
            return PickOutcome.Cancelled;
        }
        catch (Exception ex)
        {
            // Access and I/O errors become a Failed outcome naming the path instead of escaping to
            // the caller.
            return PickOutcome.Failed($"Could not write {path}: {ex.Message}");
        }
    }

    // ── UI thread hop ──────────────────────────────────────────────

    private static Task<PickOutcome> RunOnUiThreadAsync(Func<PickOutcome> show)
    {
        // RunContinuationsAsynchronously keeps SetResult on the UI thread from running the
        // awaiting continuation inline. Without it, SaveFileAsync's file copy would run on the UI
        // thread.
        var completion = new TaskCompletionSource<PickOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        var dispatcher = Microsoft.Maui.Controls.Application.Current?.Dispatcher;
        // With no application dispatcher, or when already on the UI thread, the dialog runs
        // synchronously and an already completed task is returned.
        if (dispatcher is null || !dispatcher.IsDispatchRequired)
        {
            completion.SetResult(Guarded(show));
            return completion.Task;
        }
        // Dispatch only queues the work; the task completes once the dialog has run and returned
        // on the UI thread.
        dispatcher.Dispatch(() => completion.SetResult(Guarded(show)));
        return completion.Task;
    }

    // An unhandled exception on a fire-and-forget dispatch is reported by MAUI and swallowed;
    // converting it to an outcome instead lets the caller surface the real reason.
    private static PickOutcome Guarded(Func<PickOutcome> show)
    {
        // Because every exception becomes a Failed outcome, SetResult is always reached.
        try { return show(); }
        catch (Exception ex) { return PickOutcome.Failed($"The file dialog could not be opened: {ex.Message}"); }
    }

    // ── IFileDialog plumbing ───────────────────────────────────────

    private static PickOutcome ShowOpen(string title, bool pickFolders, bool allowMultiple)
    {
        // Creating the coclass and casting it yields the dialog interface; the finally block
        // releases it on every path, including early returns and throws.
        var dialog = (IFileOpenDialog)new FileOpenDialogRcw();
        try
        {
            // ForceFilesystem limits the choice to items that have a file-system path, which
            // PathOf relies on when it asks for FileSysPath.
            var options = FileOpenOptions.PathMustExist | FileOpenOptions.ForceFilesystem;
            if (pickFolders) options |= FileOpenOptions.PickFolders;
            if (allowMultiple) options |= FileOpenOptions.AllowMultiSelect;

            dialog.SetOptions(options);
            if (!string.IsNullOrWhiteSpace(title)) dialog.SetTitle(title);

            // A user cancel returns Cancelled; any other failing HRESULT throws and reaches
            // Guarded.
            if (!Shown(dialog.Show(OwnerWindow()))) return PickOutcome.Cancelled;

            if (!allowMultiple)
            {
                dialog.GetResult(out var item);
                return PickOutcome.Picked(PathOf(item));
            }

            dialog.GetResults(out var items);
            items.GetCount(out var count);
            // count is unsigned; the cast only sets the list's initial capacity.
            var paths = new List<string>((int)count);
            for (uint i = 0; i < count; i++)
            {
                items.GetItemAt(i, out var item);
                paths.Add(PathOf(item));
            }
            Marshal.ReleaseComObject(items);
            // An empty selection is reported as Cancelled rather than as a pick with no paths.
            return paths.Count > 0 ? PickOutcome.Picked(paths) : PickOutcome.Cancelled;
        }
        finally
        {
            // Releases the wrapper's COM reference now instead of waiting for finalisation.
            Marshal.ReleaseComObject(dialog);
        }
    }

    private static PickOutcome ShowSave(string suggestedFileName)
    {
        var dialog = (IFileSaveDialog)new FileSaveDialogRcw();
        try
        {
            // OverwritePrompt makes the dialog confirm replacing an existing file before returning
            // it.
            dialog.SetOptions(FileOpenOptions.OverwritePrompt | FileOpenOptions.ForceFilesystem);

            if (!string.IsNullOrWhiteSpace(suggestedFileName))
            {
                dialog.SetFileName(suggestedFileName);
                // The extension comes back with a leading dot; the dialog's default extension
                // is set without it.
                var ext = Path.GetExtension(suggestedFileName);
                // For "report.hl7" the extension ".hl7" becomes "hl7". A name with no extension
                // gives an empty string, so no default extension is set.
                if (ext.Length > 1) dialog.SetDefaultExtension(ext.TrimStart('.'));
            }

            if (!Shown(dialog.Show(OwnerWindow()))) return PickOutcome.Cancelled;

            dialog.GetResult(out var item);
            return PickOutcome.Picked(PathOf(item));
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    // Cancellation is reported as a failure HRESULT; it is treated as a plain "not shown",
    // while any other failure is thrown.
    private static bool Shown(int hr)
    {
        if (hr == unchecked((int)0x800704C7)) return false; // ERROR_CANCELLED
        // Negative values are failure HRESULTs and become exceptions; zero and other non-negative
        // codes count as shown.
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        return true;
    }

    private static string PathOf(IShellItem item)
    {
        try
        {
            // The string comes back marshalled as LPWStr.
            item.GetDisplayName(SIGDN.FileSysPath, out var path);
            return path;
        }
        finally
        {
            // Each shell item is released as soon as its path is read, including every item in the
            // multi-select loop.
            Marshal.ReleaseComObject(item);
        }
    }

    // The dialog must be owned by a real window or the OS raises it behind it and leaves the
    // app waiting on a dialog the user cannot reach.
    private static IntPtr OwnerWindow()
    {
        // Uses the first MAUI window; if there is none, or its handler is not attached yet, no
        // native handle is available.
        var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        // IntPtr.Zero is passed to Show as a dialog with no owner.
        return (window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window) is { } native
            ? WindowNative.GetWindowHandle(native)
            : IntPtr.Zero;
    }

    // ── COM RCWs ───────────────────────────────────────────────────
    // Interface shapes per the Win32 API: FILEOPENDIALOGOPTIONS / IFileDialog /
    // IFileOpenDialog / IFileSaveDialog / IShellItem / IShellItemArray. Only the members this
    // file ever calls are typed; the rest are parameterless placeholders that only hold their
    // vtable slots.

    [Flags]
    private enum FileOpenOptions : uint
    {
        /// <summary>
        /// The save dialog reuses this enum for its own options, since both dialogs share
        /// SetOptions.
        /// </summary>
        OverwritePrompt = 0x00000002, PathMustExist = 0x00000800,
        PickFolders = 0x00000020, ForceFilesystem = 0x00000040, AllowMultiSelect = 0x00000200,
    }

    private enum SIGDN : uint { FileSysPath = 0x80058000 }

    /// <summary>
    /// Declaration order must match the native vtable. Each placeholder fills one slot so GetCount
    /// and GetItemAt reach the right entries, and reordering or removing any member would call the
    /// wrong method.
    /// </summary>
    [ComImport, Guid("b63ea76d-1f85-456f-a19c-48159efa858b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemArray
    {
        void BindToHandler(); void GetPropertyStore(); void GetPropertyDescriptionList();
        void GetAttributes(); void GetCount(out uint count); void GetItemAt(uint index, out IShellItem item); void EnumItems();
    }

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(); void GetParent();
        void GetDisplayName(SIGDN name, [MarshalAs(UnmanagedType.LPWStr)] out string path);
        void GetAttributes(); void Compare();
    }

    [ComImport, Guid("84bccd23-5fde-4cdb-aea4-af64b83d78ab"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileSaveDialog
    {
        /// <summary>
        /// PreserveSig returns the HRESULT from Show instead of throwing, so Shown can tell a
        /// cancel apart from a failure.
        /// </summary>
        [PreserveSig] int Show(IntPtr parent);
        void SetFileTypes(); void SetFileTypeIndex(); void GetFileTypeIndex(); void Advise(); void Unadvise();
        void SetOptions(FileOpenOptions options); void GetOptions(out FileOpenOptions options);
        void SetDefaultFolder(); void SetFolder(); void GetFolder(); void GetCurrentSelection();
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name); void GetFileName();
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel(); void SetFileNameLabel();
        void GetResult(out IShellItem item); void AddPlace();
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
        void Close(); void SetClientGuid(); void ClearClientData(); void SetFilter();
        void SetSaveAsItem(); void SetProperties(); void SetCollectedProperties(); void GetProperties(); void ApplyProperties();
    }

    /// <summary>
    /// ComImport with FCanCreate lets new create the coclass by its GUID; the object is only ever
    /// used through a cast to the dialog interface.
    /// </summary>
    [ComImport, Guid("c0b4e2f3-ba21-4773-8dba-335ec946eb8b"), TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ClassInterface(ClassInterfaceType.None)]
    private class FileSaveDialogRcw { }

    /// <summary>
    /// Shares the slots of IFileSaveDialog up to SetFilter, then continues with the open-only
    /// GetResults, which returns the multi-select items.
    /// </summary>
    [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig] int Show(IntPtr parent);
        void SetFileTypes(); void SetFileTypeIndex(); void GetFileTypeIndex(); void Advise(); void Unadvise();
        void SetOptions(FileOpenOptions options); void GetOptions(out FileOpenOptions options);
        void SetDefaultFolder(); void SetFolder(); void GetFolder(); void GetCurrentSelection();
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name); void GetFileName();
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel(); void SetFileNameLabel();
        void GetResult(out IShellItem item); void AddPlace();
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
        void Close(); void SetClientGuid(); void ClearClientData(); void SetFilter();
        void GetResults(out IShellItemArray results); void GetSelectedItems();
    }

    [ComImport, Guid("dc1c5a9c-e88a-4dde-a5a1-60f82a20aef7"), TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ClassInterface(ClassInterfaceType.None)]
    private class FileOpenDialogRcw { }
}
