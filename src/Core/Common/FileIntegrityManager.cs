/*
 * Gives each Rhino document an identity GUID stored in its own document strings, and keeps a
 * registry in local storage that links sessions to normalized paths, GUIDs, users and licences.
 * Validation checks a document's path and GUID against that registry to pick a scenario.
 * Registering, unregistering and path updates rewrite the registry and then raise FileLinked or
 * FileUnlinked. The registry is loaded lazily into _registry, and every write goes through
 * UpdateRegistryAsync, which lets one writer in at a time, edits a copy, stores it and only then
 * swaps it in. Paths are always compared after normalization and ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using CyreTra.Core.Client;
using CyreTra.Core.Common.Storage;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Common
{
    /// <summary>
    /// Document identity and the linked-file registry. A document's GUID is stored in the
    /// document itself (document string <see cref="DocumentGuidKey"/>); the registry of
    /// session ↔ file links is kept in local storage under <see cref="RegistryStorageKey"/>.
    /// </summary>
    public class FileIntegrityManager
    {
        private const string DocumentGuidKey = "melratia_docGUID";
        private const string RegistryStorageKey = "linked-files";

        private readonly AccountManager _accountManager;
        private readonly SemaphoreSlim _registryLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null until the first load; after that the list is replaced on each write rather than
        /// modified.
        /// </summary>
        private List<LinkedFileInfo> _registry;

        public event EventHandler<LinkedFileInfo> FileLinked;
        public event EventHandler<LinkedFileInfo> FileUnlinked;

        public FileIntegrityManager(AccountManager accountManager)
        {
            _accountManager = accountManager;
        }

        /// <summary>The GUID stored in the document (the active one when null), or null.</summary>
        public static string GetExistingDocumentGUID(RhinoDoc doc = null)
        {
            // Gives null when there is no document and no active one, or when the stored value is
            // blank.
            var value = (doc ?? RhinoDoc.ActiveDoc)?.Strings.GetValue(DocumentGuidKey);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>Stores <paramref name="guid"/> as the active document's identity.</summary>
        public static void SetDocumentGUID(string guid)
        {
            var doc = RhinoDoc.ActiveDoc;
            // Nothing is stored when there is no active document or the GUID is blank.
            if (doc == null || string.IsNullOrWhiteSpace(guid))
                return;
            doc.Strings.SetString(DocumentGuidKey, guid);
        }

        /// <summary>
        /// Returns the document's GUID, stamping a new one first when it has none. Without a
        /// document a fresh GUID is returned and stored nowhere.
        /// </summary>
        public static string StampIfAbsent(RhinoDoc doc)
        {
            doc ??= RhinoDoc.ActiveDoc;
            var existing = GetExistingDocumentGUID(doc);
            if (existing != null)
                return existing;

            var guid = Guid.NewGuid().ToString();
            // With no document at all, the GUID is returned but not stored, so each such call
            // returns a different one.
            doc?.Strings.SetString(DocumentGuidKey, guid);
            return guid;
        }

        /// <summary>Full path without trailing separators; blank input is returned as is.</summary>
        public static string NormalizeFilePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return filePath;
            try
            {
                // Resolves relative paths against the current directory and drops trailing
                // separators, e.g. "C:\Models\a.3dm\" becomes "C:\Models\a.3dm".
                return Path.GetFullPath(filePath.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (Exception)
            {
                // Paths that GetFullPath rejects are returned trimmed but otherwise as given.
                return filePath.Trim();
            }
        }

        /// <summary>
        /// Matches the document against the registry: same GUID at the same path is a
        /// PerfectMatch; same GUID elsewhere is a DuplicateFork while the linked file still
        /// exists and a FilePathChanged when it is gone; a path linked under another GUID is a
        /// FileLinkConflict; otherwise NoLinkFound.
        /// </summary>
        public async Task<FileConnectionValidation> ValidateFileForConnectionAsync(string filePath, string documentGuid, string userId)
        {
            var validation = new FileConnectionValidation { FilePath = filePath, DocumentGUID = documentGuid };
            try
            {
                var path = NormalizeFilePath(filePath);
                // A null userId keeps every link, and links without a user id are kept for any
                // user.
                var links = (await LoadRegistryAsync().ConfigureAwait(false))
                    .Where(l => userId == null || l.UserId == null || l.UserId == userId)
                    .ToList();
                // The GUID match ignores case, and the first matching link wins.
                var byGuid = documentGuid == null ? null
                    : links.FirstOrDefault(l => string.Equals(l.DocumentGUID, documentGuid, StringComparison.OrdinalIgnoreCase));
                var byPath = links.FirstOrDefault(l => SamePath(l.FilePath, path));

                LinkedFileInfo link;
                // A GUID match takes precedence; the path match is used only when no link has this
                // GUID.
                if (byGuid != null)
                {
                    link = byGuid;
                    // E.g. a GUID linked to C:\a.3dm and opened from C:\b.3dm is a DuplicateFork
                    // while C:\a.3dm exists and a FilePathChanged once it is gone.
                    validation.ValidationScenario = SamePath(byGuid.FilePath, path) ? FileValidationScenario.PerfectMatch
                        : File.Exists(byGuid.FilePath) ? FileValidationScenario.DuplicateFork
                        : FileValidationScenario.FilePathChanged;
                }
                else
                {
                    link = byPath;
                    validation.ValidationScenario = byPath != null ? FileValidationScenario.FileLinkConflict : FileValidationScenario.NoLinkFound;
                }

                validation.LinkedFileInfo = link;
                validation.SessionId = link?.SessionId;
                // True for every found link, FileLinkConflict included; only NoLinkFound is
                // invalid.
                validation.IsValid = link != null;
            }
            catch (Exception ex)
            {
                // The scenario keeps its default of NoLinkFound, so callers must check
                // ValidationError before trusting it.
                validation.ValidationError = true;
                validation.Message = ex.Message;
                Logger.Error("File link validation failed: " + ex.Message);
            }
            return validation;
        }

        public async Task RegisterLinkedFileAsync(string sessionId, string filePath, string documentGuid, string userId)
        {
            // The licence id comes from the signed-in account, else from the stored licence.
            var licenseId = (await _accountManager.GetIdentityAsync().ConfigureAwait(false)).LicenseId;
            var link = new LinkedFileInfo
            {
                SessionId = sessionId,
                FilePath = NormalizeFilePath(filePath),
                DocumentGUID = documentGuid,
                UserId = userId,
                LicenseId = licenseId,
                LinkedAt = DateTime.UtcNow
            };
            await UpdateRegistryAsync(links =>
            {
                // One link per session: registering a session again replaces its earlier link.
                links.RemoveAll(l => l.SessionId == sessionId);
                links.Add(link);
            }).ConfigureAwait(false);
            // Raised only after the registry has been stored and the lock released.
            FileLinked?.Invoke(this, link);
        }

        public async Task UnregisterLinkedFileAsync(string sessionId)
        {
            var removed = await UpdateRegistryAsync(links => Take(links, l => l.SessionId == sessionId)).ConfigureAwait(false);
            RaiseUnlinked(removed);
        }

        public async Task UnregisterLinkedFilesForPathAsync(string filePath, string keepSessionId, string userId)
        {
            var path = NormalizeFilePath(filePath);
            // Removes every other session's link at this path; unlike validation, a link with a
            // null user id is removed only when userId is null.
            var removed = await UpdateRegistryAsync(links => Take(links, l =>
                SamePath(l.FilePath, path) && l.SessionId != keepSessionId && (userId == null || l.UserId == userId))).ConfigureAwait(false);
            RaiseUnlinked(removed);
        }

        public Task UpdateSessionFilePathAsync(string sessionId, string newFilePath)
        {
            return UpdateRegistryAsync(links =>
            {
                // Every link of the session gets the new normalized path.
                foreach (var link in links.Where(l => l.SessionId == sessionId))
                    link.FilePath = NormalizeFilePath(newFilePath);
            });
        }

        /// <summary>The link of a document GUID, limited to one user when one is given.</summary>
        public LinkedFileInfo GetLinkedFileByGUID(string documentGuid, string userIdOrNull)
        {
            if (string.IsNullOrWhiteSpace(documentGuid))
                return null;
            // Blocks the calling thread until the registry has been loaded.
            return LoadRegistryAsync().GetAwaiter().GetResult()
                .FirstOrDefault(l => string.Equals(l.DocumentGUID, documentGuid, StringComparison.OrdinalIgnoreCase)
                    && (userIdOrNull == null || l.UserId == userIdOrNull));
        }

        private static bool SamePath(string a, string b)
            => string.Equals(NormalizeFilePath(a), NormalizeFilePath(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the removed links so their events can be raised after the write completes.
        /// </summary>
        private static List<LinkedFileInfo> Take(List<LinkedFileInfo> links, Predicate<LinkedFileInfo> match)
        {
            var taken = links.FindAll(match);
            links.RemoveAll(match);
            return taken;
        }

        private void RaiseUnlinked(List<LinkedFileInfo> removed)
        {
            foreach (var link in removed)
                FileUnlinked?.Invoke(this, link);
        }

        private async Task<List<LinkedFileInfo>> LoadRegistryAsync()
        {
            var registry = _registry;
            if (registry != null)
                return registry;
            try
            {
                // A missing registry file gives null here, which becomes an empty list below.
                registry = await CrossPlatformStorage.RetrieveDataAsync<List<LinkedFileInfo>>(RegistryStorageKey).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An unreadable registry is treated as empty, and the next write replaces the
                // file.
                Logger.Warning("Linked-file registry could not be read, starting empty: " + ex.Message);
            }
            return _registry = registry ?? new List<LinkedFileInfo>();
        }

        private async Task<T> UpdateRegistryAsync<T>(Func<List<LinkedFileInfo>, T> change)
        {
            // Writers are serialised so that two changes cannot both start from the same registry
            // and lose one of the edits.
            await _registryLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Changes are made to a copy, so if the change or the store throws, _registry
                // keeps its previous contents.
                var links = new List<LinkedFileInfo>(await LoadRegistryAsync().ConfigureAwait(false));
                var result = change(links);
                await CrossPlatformStorage.StoreDataAsync(RegistryStorageKey, links).ConfigureAwait(false);
                // The new list is swapped in only after it has been stored.
                _registry = links;
                return result;
            }
            finally
            {
                _registryLock.Release();
            }
        }

        /// <summary>
        /// Adapts changes that return nothing to the generic writer.
        /// </summary>
        private Task UpdateRegistryAsync(Action<List<LinkedFileInfo>> change)
            => UpdateRegistryAsync<bool>(links => { change(links); return true; });
    }
}
