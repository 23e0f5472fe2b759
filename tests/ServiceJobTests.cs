using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Aliyun.OSS;
using BELRETIA.Config.Library;
using BELRETIA.OSS.Libaray;
using BELRETIA.WinService;
using BELRETIA.WinService.Logics;
using Ionic.Zip;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The service's jobs behind the USB key, called directly with folders of the test's own.
    /// </summary>
    public class ServiceJobTests : CleanBase
    {
        [Fact]
        public void RsaHelperRoundTripAndFailure()
        {
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                var cipher = RsaHelper.RSAEncrypt(rsa.ToXmlString(false), "sn-1");
                Assert.Equal("sn-1", RsaHelper.RSADecrypt(rsa.ToXmlString(true), cipher));
                Assert.ThrowsAny<Exception>(() => RsaHelper.RSADecrypt(BELRETIA.WinService.Properties.Resources.RSAPrivateKey, cipher));
            }
        }

        [Fact]
        public void ZipHelperZipsOneFile()
        {
            var dir = NewFolder();
            File.WriteAllText(dir + "db.bak", "backup data");
            Assert.True(ZipHelper.Zip(dir + "db.bak", dir + "db.zip"));
            using (var zip = ZipFile.Read(dir + "db.zip"))
            using (var reader = new StreamReader(zip["db.bak"].OpenReader()))
                Assert.Equal("backup data", reader.ReadToEnd());
            Assert.False(ZipHelper.Zip(dir + "missing.bak", dir + "m.zip"));
        }

        [Fact]
        public void OssHelperUploadListSizeDelete()
        {
            OssClient.StorageFolder = NewFolder();
            var dir = NewFolder();
            File.WriteAllBytes(dir + "a.zip", new byte[3 * 1024 * 1024]);
            File.WriteAllText(dir + "b.zip", "b");
            var result = OSSHelper.ResumableUpload("endpoint", "zytyp", "id", "key", dir + "a.zip", "SN1/a.zip");
            Assert.StartsWith("ok:", result);
            Assert.Equal(32, result.Substring(3).Length);
            OSSHelper.ResumableUpload("endpoint", "zytyp", "id", "key", dir + "b.zip", "SN1/b.zip");
            OSSHelper.ResumableUpload("endpoint", "zytyp", "id", "key", dir + "b.zip", "SN2/b.zip");
            Assert.StartsWith("Exception: ", OSSHelper.ResumableUpload("endpoint", "zytyp", "id", "key", dir + "none.zip", "SN1/c.zip"));

            Assert.Equal(new[] { "SN1/a.zip", "SN1/b.zip" }, OSSHelper.GetOSSFiles("endpoint", "zytyp", "id", "key", "SN1/", "", 1, true, true).Select(f => f.ObjectKey));
            Assert.Single(OSSHelper.GetOSSFiles("endpoint", "zytyp", "id", "key", "SN1/", "", 1, false, true));
            Assert.Equal(3, OSSHelper.GetOSSObjectsAllSize("endpoint", "zytyp", "id", "key", "SN1/", "", 1000, true));
            Assert.True(OSSHelper.DeleteObject("endpoint", "zytyp", "id", "key", "SN1/a.zip"));
            OSSHelper.DeleteListObject("endpoint", "zytyp", "id", "key", new System.Collections.Generic.List<string> { "SN1/b.zip", "SN2/b.zip" });
            Assert.Empty(OSSHelper.GetOSSFiles("endpoint", "zytyp", "id", "key", "", "", 1000, true, true));
        }

        [Fact]
        public void ErpFolderKeepsTheNewestFilesOfEachName()
        {
            var dir = NewFolder();
            for (var i = 0; i < 5; i++)
            {
                File.WriteAllText(dir + "ERP_A" + DateTime.Today.AddHours(-i).ToString("yyyyMMddHH") + "3000.7z", "a");
                System.Threading.Thread.Sleep(20);
            }
            for (var i = 0; i < 3; i++)
                File.WriteAllText(dir + "ERP_B" + DateTime.Today.AddDays(-i).ToString("yyyy-MM-dd@HH-") + "30-00.zip", "b");
            File.WriteAllText(dir + "other.txt", "c");
            AutoBackConfig.UpdateAutoBackConfig("ClearERPDirectory", dir);
            AutoBackConfig.UpdateAutoBackConfig("ERPBackUpFileRetainNum", 3);

            new WinService().ClearERPBackUpDirectory();

            Assert.True(Stands.Until(() => Directory.GetFiles(dir, "ERP_A*").Length == 3));
            Assert.Equal(3, Directory.GetFiles(dir, "ERP_B*").Length);
            Assert.True(File.Exists(dir + "other.txt"));
        }

        [Fact]
        public void GJPCloudHandlerCallsTheCloudHost()
        {
            using (var stands = new Stands())
            {
                Assert.Equal("u1", GJPCloudHandler.GetUserInfo("u1", "p").UserName);
                Assert.Empty(GJPCloudHandler.GetCloudFilesList("u1", "p"));
                Assert.True(GJPCloudHandler.GetYunOrderState("u1", 1));
                Assert.Equal(1, GJPCloudHandler.DeleteCloudFile("u1", "p", "f1", "sn"));
                Assert.NotNull(GJPCloudHandler.GetUploadToken("u1", "p", "sn", "addr", 1));
                string code;
                Assert.True(GJPCloudHandler.SendVerifyCode("130", out code));
                Assert.Matches("^[0-9]{6}$", code);
                Assert.Equal(new[] { "Login", "SearchFileList", "GetOrderState", "DeleteFile", "UploadFile_AutoBak", "SendValidCodeApi" }, stands.Vendor.Calls.Select(c => c.Endpoint));
            }
        }
    }
}
