/*
 * Keeps a local folder under the app's persistent data path in step with a remote JSON manifest
 * that maps relative file paths to SHA-256 hex hashes. On start it makes sure the folder exists,
 * then a coroutine fetches the manifest and hashes the files already on disk. For each manifest
 * entry whose path stays inside the folder and whose hash is missing or different, it starts a
 * separate download coroutine. Downloads run side by side in no set order, and each one replaces
 * its target only after the new bytes match the manifest hash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

public class GameUpdater : MonoBehaviour
{
    /// <summary>
    /// File URLs are built by swapping this URL's last path segment for the manifest key, so the
    /// manifest must sit beside the files.
    /// </summary>
    public string repoURL = "https://updates.example/ARK/main/version.json";
    private string gameFolder;

    void Start()
    {
        gameFolder = GetGameFolderPath();
        Debug.Log("Game Folder Path: " + gameFolder);

        if (!Directory.Exists(gameFolder))
        {
            Directory.CreateDirectory(gameFolder);
            Debug.Log("Created Game Folder: " + gameFolder);
        }

        StartCoroutine(CheckForUpdates());
    }

    string GetGameFolderPath()
    {
        return Path.Combine(Application.persistentDataPath, "ARK_FINAL");
    }

    IEnumerator CheckForUpdates()
    {
        Debug.Log("Checking for updates...");
        using (UnityWebRequest request = UnityWebRequest.Get(repoURL))
        {
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("Failed to fetch update info: " + request.error);
                yield break;
            }

            string jsonData = request.downloadHandler.text;
            Debug.Log("Downloaded JSON: " + jsonData);

            Dictionary<string, string> remoteHashes = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonData);
            Dictionary<string, string> localHashes = GetLocalHashes();

            foreach (var file in remoteHashes)
            {
                string localFilePath = Path.GetFullPath(Path.Combine(gameFolder, file.Key));

                // Rejects keys such as "../x" that resolve outside the folder; the appended
                // separator stops a sibling folder like "ARK_FINAL2" from passing the prefix test.
                if (localFilePath.StartsWith(Path.GetFullPath(gameFolder) + Path.DirectorySeparatorChar)
                    && (!localHashes.ContainsKey(file.Key) || localHashes[file.Key] != file.Value))
                {
                    Debug.Log($"Downloading: {file.Key}");
                    // For example, a key "data/a.bin" turns ".../ARK/main/version.json" into
                    // ".../ARK/main/data/a.bin".
                    string downloadURL = repoURL.Substring(0, repoURL.LastIndexOf('/') + 1) + file.Key;
                    StartCoroutine(DownloadFile(downloadURL, localFilePath, file.Value));
                }
            }
        }
    }

    Dictionary<string, string> GetLocalHashes()
    {
        Dictionary<string, string> hashes = new Dictionary<string, string>();

        if (!Directory.Exists(gameFolder))
            return hashes;

        foreach (string filePath in Directory.GetFiles(gameFolder, "*", SearchOption.AllDirectories))
        {
            // Keys are paths relative to the folder and are matched against manifest keys as plain
            // strings.
            hashes[Path.GetRelativePath(gameFolder, filePath)] = ComputeFileHash(filePath);
        }

        return hashes;
    }

    string ComputeFileHash(string filePath)
    {
        using (SHA256 sha256 = SHA256.Create())
        using (FileStream fileStream = File.OpenRead(filePath))
        {
            byte[] hash = sha256.ComputeHash(fileStream);
            // Produces 64 lowercase hex characters with no dashes, and manifest values must use
            // this same form to compare equal.
            return BitConverter.ToString(hash).Replace("-", "").ToLower();
        }
    }

    IEnumerator DownloadFile(string url, string filePath, string hash)
    {
        Debug.Log("Downloading from: " + url);

        string directoryPath = Path.GetDirectoryName(filePath);
        if (!Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        // Writing to a ".part" file leaves the existing file untouched until the new content is
        // verified.
        string partPath = filePath + ".part";
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.downloadHandler = new DownloadHandlerFile(partPath);
            yield return request.SendWebRequest();

            // A hash mismatch is handled like a network failure, so in that case the logged error
            // text may be empty.
            if (request.result != UnityWebRequest.Result.Success || ComputeFileHash(partPath) != hash)
            {
                File.Delete(partPath);
                Debug.LogError("Download failed: " + url + "\nError: " + request.error);
                yield break;
            }
        }

        // File.Move will not overwrite an existing file, so the old one is deleted first.
        File.Delete(filePath);
        File.Move(partPath, filePath);
        Debug.Log("Download successful: " + filePath);
        yield return null;
    }
}
