// Stand-in for the object store's SDK client, which is not served here. It keeps each bucket as a
// folder under StorageFolder (appSettings "OSSFolder"), each object as a file at its key, and
// checks no credentials. Only the members OSSHelper calls are here.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;

namespace Aliyun.OSS
{
    public class ObjectMetadata
    {
    }

    public class OssObjectSummary
    {
        public string Key { get; set; }

        public long Size { get; set; }

        public DateTime LastModified { get; set; }
    }

    public class ObjectListing
    {
        public IEnumerable<OssObjectSummary> ObjectSummaries { get; set; }

        public string NextMarker { get; set; }

        public bool IsTruncated { get; set; }
    }

    public class ListObjectsRequest
    {
        public ListObjectsRequest(string bucketName)
        {
            BucketName = bucketName;
        }

        public string BucketName { get; }

        public string Prefix { get; set; }

        public string Marker { get; set; }

        public int? MaxKeys { get; set; }
    }

    public class DeleteObjectsRequest
    {
        public DeleteObjectsRequest(string bucketName, IList<string> keys)
        {
            BucketName = bucketName;
            Keys = keys;
        }

        public string BucketName { get; }

        public IList<string> Keys { get; }
    }

    public class PutObjectResult
    {
        public string ETag { get; set; }

        public HttpStatusCode HttpStatusCode { get; set; }
    }

    public class OssClient
    {
        public static string StorageFolder = ConfigurationManager.AppSettings["OSSFolder"];

        public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
        {
        }

        static string Bucket(string bucketName)
        {
            if (string.IsNullOrEmpty(StorageFolder)) throw new InvalidOperationException("no object store folder (OSSFolder)");
            return Path.Combine(StorageFolder, bucketName);
        }

        static string ObjectPath(string bucketName, string key)
        {
            return Path.Combine(Bucket(bucketName), key.Replace('/', Path.DirectorySeparatorChar));
        }

        public ObjectListing ListObjects(ListObjectsRequest request)
        {
            var root = Bucket(request.BucketName);
            // A bucket with no folder lists as empty here, while OSS rejects a missing bucket with
            // a NoSuchBucket error.
            var keys = Directory.Exists(root)
                ? Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => f.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/'))
                : Enumerable.Empty<string>();
            var all = keys.Where(k => k.StartsWith(request.Prefix ?? "") && string.CompareOrdinal(k, request.Marker ?? "") > 0)
                .OrderBy(k => k, StringComparer.Ordinal).ToList();
            var page = all.Take(request.MaxKeys ?? 100).ToList();
            return new ObjectListing
            {
                ObjectSummaries = page.Select(k => new OssObjectSummary { Key = k, Size = new FileInfo(ObjectPath(request.BucketName, k)).Length, LastModified = File.GetLastWriteTime(ObjectPath(request.BucketName, k)) }).ToList(),
                IsTruncated = all.Count > page.Count,
                NextMarker = all.Count > page.Count ? page.Last() : ""
            };
        }

        /// <summary>
        /// metadata and checkpointDir are ignored and the file is copied whole; the real client may
        /// upload in parts, and its ETag is then not the file's MD5 as here.
        /// </summary>
        public PutObjectResult ResumableUploadObject(string bucketName, string key, string fileToUpload, ObjectMetadata metadata, string checkpointDir)
        {
            var path = ObjectPath(bucketName, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(fileToUpload, path, true);
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return new PutObjectResult { ETag = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", ""), HttpStatusCode = HttpStatusCode.OK };
            }
        }

        public void DeleteObject(string bucketName, string key)
        {
            // File.Delete throws when the key's folder is missing, while OSS reports success for a
            // key that does not exist.
            File.Delete(ObjectPath(bucketName, key));
        }

        public void DeleteObjects(DeleteObjectsRequest request)
        {
            foreach (var key in request.Keys)
            {
                DeleteObject(request.BucketName, key);
            }
        }
    }
}
