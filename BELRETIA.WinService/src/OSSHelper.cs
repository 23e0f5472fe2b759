/*
 * Thin wrappers over the Aliyun OSS client for listing, sizing, uploading and deleting objects.
 * Every call builds a new OssClient from the endpoint and key pair passed in, so nothing is kept
 * between calls. Listing pages through the bucket with a marker and the size query sums that
 * listing. The upload reports its outcome as a prefixed string instead of throwing, while the
 * delete methods let client exceptions propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Aliyun.OSS;
using BRIVEVEL.Utility.Library;

namespace BELRETIA.OSS.Libaray
{
    /// <summary>
    /// OSS上的文件
    /// </summary>
    public class OSSFileInfo
    {
        public string ObjectKey { get; set; }

        public DateTime UploadTime { get; set; }

        public long Size { get; set; }
    }

    /// <summary>
    /// OSS操作
    /// </summary>
    public static class OSSHelper
    {
        /// <summary>
        /// 列出前缀下的文件；isAll为true时按marker翻页取全部，isFolder为false时不含以/结尾的文件夹
        /// </summary>
        public static IEnumerable<OSSFileInfo> GetOSSFiles(string endpoint, string bucketName, string accessKeyId, string accessKeySecret, string prefix, string marker, int maxKeys, bool isAll, bool isFolder)
        {
            var client = new OssClient(endpoint, accessKeyId, accessKeySecret);
            var files = new List<OSSFileInfo>();
            ObjectListing listing;
            do
            {
                // Each request returns at most maxKeys keys that sort after marker.
                listing = client.ListObjects(new ListObjectsRequest(bucketName) { Prefix = prefix, Marker = marker, MaxKeys = maxKeys });
                files.AddRange(listing.ObjectSummaries.Where(c => isFolder || !c.Key.EndsWith("/"))
                    .Select(c => new OSSFileInfo { ObjectKey = c.Key, UploadTime = c.LastModified, Size = c.Size }));
                // With isAll the loop follows NextMarker until the listing is no longer truncated;
                // maxKeys 100 over 250 objects takes three requests. Without isAll only the first
                // page is returned.
                marker = listing.NextMarker;
            } while (isAll && listing.IsTruncated);
            return files;
        }

        /// <summary>
        /// 前缀下所有文件的大小(MB)
        /// </summary>
        public static long GetOSSObjectsAllSize(string endpoint, string bucketName, string accessKeyId, string accessKeySecret, string prefix, string marker, int maxKeys, bool isAll)
        {
            // Folder keys are included, and integer division truncates to whole megabytes:
            // 3,145,727 bytes in total gives 2.
            return GetOSSFiles(endpoint, bucketName, accessKeyId, accessKeySecret, prefix, marker, maxKeys, isAll, true).Sum(c => c.Size) / 1024 / 1024;
        }

        /// <summary>
        /// 断点续传上传；成功返回"ok:"+ETag，失败返回以HttpStatusCode、Exception或unknown开头的说明
        /// </summary>
        public static string ResumableUpload(string endpoint, string bucketName, string accessKeyId, string accessKeySecret, string fileToUpload, string objectName)
        {
            try
            {
                var client = new OssClient(endpoint, accessKeyId, accessKeySecret);
                // The checkpoint file sits beside the source file, so a repeated call for the same
                // file can resume an interrupted upload.
                var checkpointDir = Path.GetDirectoryName(fileToUpload);
                var result = client.ResumableUploadObject(bucketName, objectName, fileToUpload, null, checkpointDir);
                if (result == null)
                {
                    return "unknown:" + objectName;
                }
                if (result.HttpStatusCode != HttpStatusCode.OK)
                {
                    return "HttpStatusCode:" + result.HttpStatusCode;
                }
                return "ok:" + result.ETag;
            }
            catch (Exception ex)
            {
                Log.WriteLog("OSS上传失败:" + objectName + "," + ex.Message);
                return "Exception: " + ex.Message;
            }
        }

        public static bool DeleteObject(string endpoint, string bucketName, string accessKeyId, string accessKeySecret, string key)
        {
            new OssClient(endpoint, accessKeyId, accessKeySecret).DeleteObject(bucketName, key);
            // Returns true whenever DeleteObject does not throw; errors reach the caller as
            // exceptions.
            return true;
        }

        public static void DeleteListObject(string endpoint, string bucketName, string accessKeyId, string accessKeySecret, List<string> keys)
        {
            new OssClient(endpoint, accessKeyId, accessKeySecret).DeleteObjects(new DeleteObjectsRequest(bucketName, keys));
        }
    }
}
