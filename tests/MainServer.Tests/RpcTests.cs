/*
 * Covers the remaining RPC methods: lists and companies, users and permissions, the logs table,
 * images saved with drawing added, gate-server registration and versions, database checks, and
 * uploading, installing and downloading an update file in parts. Each test instance uses a name
 * built from the tick count to keep its rows apart from other tests and runs.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using SPZCommons;
using Xunit;

namespace MainServer.Tests
{
	[Collection("service")]
	public class RpcTests
	{
		private Service m_service;
		private string m_name = "N" + DateTime.Now.Ticks;

		public RpcTests(Service service)
		{
			m_service = service;
		}

		[Fact]
		public void ListPassIsUpdatedAndCompaniesSaved()
		{
			m_service.Call("CustomExecuteNonQuery", "INSERT INTO lists (listtype, plate, value) VALUES (3, '" + m_name + "', 0)");
			m_service.Call("UpdateOnePass", 3, m_name, 7);
			// Single fails if the name matches more than one list row; the value is read back as
			// an int.
			Assert.Equal(7, m_service.Call<GetListMsg>("GetList", 3).GetDatatable().Select("plate = '" + m_name + "'").Single()["value"]);

			GetCompaniesMsg companies = m_service.Call<GetCompaniesMsg>("GetCompanies");
			DataTable dt = companies.GetDatatable();
			// The new row leaves its first column empty and is sent back whole through
			// SaveCompanies.
			dt.Rows.Add(null, m_name, "note");
			companies.SetDatatable(dt);
			Assert.True(m_service.Call<bool>("SaveCompanies", companies));
			Assert.Single(m_service.Call<GetCompaniesMsg>("GetCompanies").GetDatatable().Select("name = '" + m_name + "'"));
		}

		[Fact]
		public void UserIsCreatedCheckedChangedAndDeleted()
		{
			int id = m_service.Call<int>("CreateUser", m_name, 2, "h1", true, false, true, false, true, "G1", false, "Firma");
			Assert.True(id > 0);
			// A second user with the same name must be refused with -1.
			Assert.Equal(-1, m_service.Call<int>("CreateUser", m_name, 1, "x", false, false, false, false, false, "", false, ""));
			UserPermissions up = m_service.Call<UserPermissions>("CheckUser", m_name, "h1");
			Assert.True(up.bRet && up.m_id == id && up.m_role == 2 && up.m_edit && !up.m_popup && up.m_gates && up.m_companies && up.m_gatesss == "G1" && up.m_company == "Firma");
			Assert.False(m_service.Call<UserPermissions>("CheckUser", m_name, "wrong").bRet);

			m_service.Call("ChangeUserPass", m_name, "h2");
			Assert.True(m_service.Call<UserPermissions>("CheckUser", m_name, "h2").bRet);
			// The test expects 1 from DeleteUser, after which the login fails.
			Assert.Equal(1, m_service.Call<int>("DeleteUser", m_name, id));
			Assert.False(m_service.Call<UserPermissions>("CheckUser", m_name, "h2").bRet);

			m_service.Call("WriteLog", "message", m_name, 5L, 1, "now");
			Assert.Equal(1L, m_service.Call<long>("GetCountofSelect", "SELECT * FROM logs WHERE sender = '" + m_name + "'"));
		}

		[Fact]
		public void ImageIsSavedWithTextAndReadBack()
		{
			MemoryStream ms = new MemoryStream();
			// A 200 by 60 solid blue JPEG; every pixel starts with a blue value of about 255.
			using (Bitmap bmp = new Bitmap(200, 60))
			{
				using (Graphics g = Graphics.FromImage(bmp))
					g.Clear(Color.Blue);
				bmp.Save(ms, ImageFormat.Jpeg);
			}
			int recId = (int)(DateTime.Now.Ticks % 1000000000);
			m_service.Call("SaveImage", new ImageInfoMsg { m_recId = recId, m_bInput = true, m_plate = "IMG1", m_gate = "G1", m_ticks = DateTime.Now.Ticks, m_data = ms.ToArray() });

			ImageInfoMsg image = m_service.Call<ImageInfoMsg>("GetImage", new ImageInfoMsg { m_recId = recId, m_bInput = true });
			Assert.True(image.bRet);
			// The fixture set the picture folder, png format and writeIntoPicture, so the image
			// must come back as PNG from that folder with some pixel on row 12 below 128 in blue,
			// that is, drawn over.
			Assert.Equal(m_service.m_pictures, Path.GetDirectoryName(image.m_path));
			using (Bitmap read = new Bitmap(new MemoryStream(image.m_data)))
			{
				Assert.Equal(ImageFormat.Png, read.RawFormat);
				Assert.Contains(Enumerable.Range(0, 200), x => read.GetPixel(x, 12).B < 128);
			}
			Assert.Single(m_service.Call<ImagesInfoMsg>("GetImages", new ImageInfoMsg { m_recId = recId }).m_images);

			// Deleting with 0 and the picture folder must remove both the file and the record for
			// this id.
			m_service.Call("DeleteImages", 0, m_service.m_pictures);
			Assert.False(File.Exists(image.m_path));
			Assert.False(m_service.Call<ImageInfoMsg>("GetImage", new ImageInfoMsg { m_recId = recId, m_bInput = true }).bRet);
		}

		[Fact]
		public void GateServerIsRegisteredAndVersioned()
		{
			// The returned ticks must lie within one minute of local time; the call also registers
			// the token with its ip, which the next lines look up.
			Assert.True(Math.Abs(m_service.Call<RetClass>("GetRealTimeTicks", m_name, "mac", "ip-" + m_name).m_ticks - DateTime.Now.Ticks) < TimeSpan.TicksPerMinute);
			Assert.Single(m_service.Call<ServersInfo>("GetServersInfo").GetDatatable().Select("hwtoken = '" + m_name + "'"));
			Assert.Equal(m_name, m_service.Call<string>("GetHWTokenORFail", "ip-" + m_name));
			Assert.Equal("FAIL", m_service.Call<string>("GetHWTokenORFail", "unknown"));
			m_service.Call("UpdateVersionOfSPZserver", m_name, "2.1");
			Assert.Equal("2.1", m_service.Call<string>("GetVersionOfSPZserver", m_name));
			Assert.NotEmpty(m_service.Call<string>("GetVersionOfMainServer"));

			// The test expects 0, 1 and -1 for these three argument pairs.
			Assert.Equal(0, m_service.Call<int>("CheckDatabase", 1, 1, "", "", ""));
			Assert.Equal(1, m_service.Call<int>("CheckDatabase", 0, 0, "", "", ""));
			Assert.Equal(-1, m_service.Call<int>("CheckDatabase", 3, 2, "", "", ""));
		}

		[Fact]
		public void UpdateIsPastedInstalledAndDownloaded()
		{
			byte[] file = new byte[3000];
			new Random().NextBytes(file);
			// 3000 random bytes in three chunks of 1000, each 1336 base64 characters long.
			string[] parts = Enumerable.Range(0, 3).Select(i => Convert.ToBase64String(file, i * 1000, 1000)).ToArray();
			// Seconds of the tick count modulo 1000000000, so each run installs a new version
			// number.
			int version = (int)(DateTime.Now.Ticks / TimeSpan.TicksPerSecond % 1000000000);
			string latest = m_service.Call<string>("GetLatestVersion");

			// A length of 5 against a 1336-character part must be refused.
			Assert.False(m_service.Call<bool>("PastePartOfUpdateFile", parts[0], 5, m_name));
			foreach (string part in parts)
				Assert.True(m_service.Call<bool>("PastePartOfUpdateFile", part, part.Length, m_name));
			// With three parts pasted, a first argument of 4 must fail and leave the latest
			// version as it was; 3 succeeds once the parts are pasted again.
			Assert.False(m_service.Call<bool>("CheckSumAndInstall", 4L, version));
			Assert.Equal(latest, m_service.Call<string>("GetLatestVersion"));

			foreach (string part in parts)
				m_service.Call("PastePartOfUpdateFile", part, part.Length, m_name);
			Assert.True(m_service.Call<bool>("CheckSumAndInstall", 3L, version));
			Assert.Equal(version.ToString(), m_service.Call<string>("GetLatestVersion"));
			Assert.Equal(3, m_service.Call<int>("GetCountofSizeSPZupdateFile"));
			// Decoding the three downloaded parts in order must give back the original bytes.
			Assert.Equal(file, Enumerable.Range(0, 3).SelectMany(i => Convert.FromBase64String(m_service.Call<string>("DownloadPartOfSpzserverUpdate", i))));
			m_service.Call("RestartSPZserver");
		}
	}
}
