/*
 * Imports statement files. A single file is tried against the current password, and the user is
 * asked again until it opens or they cancel. If it opens only with a password, an unlocked
 * temporary copy is made and registered in the document cache for the list-processing flow. The
 * cache entry is always cleared and the copy deleted afterwards. The import entry point records
 * the path, marks the panel busy, runs the path check and command, and reports failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bridge;
using Reconciliation;
using WebHost;

namespace Reporting
{
    public sealed partial class ImportPanel : BridgeControl
    {
        /// <summary>
        /// 处理单个文件：必要时提示输入密码，解锁后交由列表流程处理
        /// </summary>
        private async Task<ImportResult?> ProcessFileAsync(string sourcePath, string? password, string destination, string header, bool overwrite, bool verbose)
        {
            var context = new FetchContext();
            context.Root = sourcePath;
            string? tempFile = null;
            bool retry = false;

            // A null password from the prompt means the user cancelled, so the method returns
            // null. From the second prompt on, retry is passed as true.
            while (!Reconciler.TryOpenDocument(context.Root, password))
            {
                password = await LoadTextAsync(Path.GetFileName(context.Root), retry);
                if (password == null)
                    return null;
                retry = true;
            }

            try
            {
                // A file that opens with no password is used directly; only protected files get
                // the temporary unlocked copy.
                if (!Reconciler.TryOpenDocument(context.Root, null))
                {
                    context.Leaf = password;
                    tempFile = await Task.Run(context.ResolveName);
                    DocumentService.SetCacheEntry(context.Root, tempFile);
                }

                return await ProcessFileListAsync(new List<string> { context.Root }, destination, header, true, overwrite, verbose);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError(Resources.Messages.BWj(), ex);
                Notify(Resources.Messages.BWK(), Resources.Messages.BWk(), Resources.Messages.BEk());
                return null;
            }
            finally
            {
                // The cache entry is cleared even after an exception or a failed list run, so no
                // stale mapping is left behind.
                DocumentService.SetCacheEntry(context.Root, null);
                if (tempFile != null)
                {
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch
                    {
                        // 忽略临时文件删除失败
                    }
                }
            }
        }

        /// <summary>
        /// 导入所选文件
        /// </summary>
        private async void ImportFilesAsync(IList<string> files)
        {
            string path = files[0];
            bankFilePath = path;
            // The file order is kept only when every selected file is an image; otherwise
            // orderedKeys is null.
            orderedKeys = files.All(DocumentService.IsImageFile) ? files.ToList() : null;
            Refresh();
            SetActive(true);

            try
            {
                try
                {
                    // A failed path check returns early, but the finally block still clears the
                    // busy state.
                    if (!await CheckPathAsync(path))
                        return;

                    await SendCommandAsync(null, false);
                }
                catch (Exception ex)
                {
                    PageFetcher.LogError(Resources.Messages.BWL(), ex);
                    Notify(Resources.Messages.BVH(), ex.Message, Resources.Messages.BEk());
                }
            }
            finally
            {
                SetActive(false);
                Refresh();
            }
        }
    }
}
