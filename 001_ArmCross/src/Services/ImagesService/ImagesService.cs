/*
 * Keeps a local cache of site images and sends image and plan changes for sites through the app's
 * request service. The constructor subscribes to response events. A successful
 * OPERATOR_SAFE_SESSION response sets WebToken and raises WebTokenReceived. A successful FILE_ADD
 * response drops the matching entry that SaveFile(imagePath, siteId, …) put into filesToCache.
 * Downloaded images are stored as ".cache/images/{siteId}/{name}.jpg", where the name comes from
 * getFileName, so GetImageCache and LoadFile must derive the same name from the same URL. Uploads
 * go either as base64 through the request service or as a multipart POST to the configured file
 * uploader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ArmCross.Models;
using ArmCross.Models.FileModel;
using ArmCross.Services.ResponseService;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using Avalonia.Media.Imaging;
using Newtonsoft.Json;

namespace ArmCross.Services.ImagesService;

public class ImagesService
{
	public delegate void WebTokenHandler(string token);

	public HttpClient client = new();

	/// <summary>
	/// Maps the file id returned by AddFile to the local path it came from, until a successful
	/// FILE_ADD response with that id removes it; adding an id that is already present throws, and
	/// SaveFile's catch handles it.
	/// </summary>
	private Dictionary<uint, string> filesToCache = new();

	public ImagesService()
	{
		App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
	}

	~ImagesService()
	{
		App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
	}

	public string? WebToken { get; set; }

	/// <summary>
	/// A null response makes the switch throw NullReferenceException, which the catch logs; a
	/// Result of zero or less counts as failure, and nothing changes.
	/// </summary>
	private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel? response, string? packet)
	{
		try
		{
			switch (response.Query)
			{
				case "OPERATOR_SAFE_SESSION":
					if (response.Result <= 0) break;

					// The raw packet is deserialised again with a typed payload, so the "session"
					// field can be read through TokenResponse.
					var tokenResp =
						JsonConvert.DeserializeObject<DozorResponseModel<TokenResponse>>(packet);
					WebToken = tokenResp?.Data?.Token;
					// The event fires only when a non-null token was parsed, but WebToken is
					// overwritten either way, including with null.
					if (WebToken is not null) WebTokenReceived?.Invoke(WebToken);

					break;
				case "FILE_ADD":
					if (response.Result <= 0) break;

					filesToCache.Remove(response.Id);

					break;
				case "FILE_DEL":
					if (response.Result <= 0) break;
					break;
			}
		}
		catch (Exception e)
		{
			App.LogService.Print(e);
		}
	}

	/// <summary>
	/// Returns null when the site folder or the file is missing. For siteId 7 and
	/// ".../img/photo.png" it looks for ".cache/images/7/photo.jpg", because every cached file gets
	/// ".jpg" whatever the source extension.
	/// </summary>
	public Bitmap? GetImageCache(int siteId, string? imageUrl)
	{
		Bitmap? ImageSource = null;
		var name = getFileName(imageUrl);
		var di = new System.IO.DirectoryInfo($".cache/images/{siteId}/");
		if (di.Exists)
		{
			if (System.IO.File.Exists($".cache/images/{siteId}/{name}.jpg"))
			{
				ImageSource = new Bitmap($".cache/images/{siteId}/{name}.jpg");
				return ImageSource;
			}
		}

		return ImageSource;
	}

	private string getFileName(string? url)
	{
		var r = "";
		if (url is null) return r;
		var f = url.LastIndexOf("/", StringComparison.Ordinal);
		var s = url.LastIndexOf(".", StringComparison.Ordinal);
		if (f > 0 && s > 0 && f + 1 < s) r = url.Substring(f + 1, s - f - 1);

		return r;
	}

	/// <summary>
	/// Works on the result of Clone, not on the looked-up site, and hands that to SetSite. If no
	/// site has siteId, site is null and the Clone call throws.
	/// </summary>
	public void AddImageToSiteDB(int siteId, string? imageUrl, string? imageName)
	{
		var site = App.DataService.Sites.FirstOrDefault(t => t.Id == siteId);
		var tempResultSite = site.Clone() as SiteModel;
		tempResultSite.ExtraModel ??= new SiteExtraModel();

		tempResultSite.ExtraModel.Images.Add(new SiteImage { Name = imageName, URL = imageUrl });
		App.RequestService.SetSite(tempResultSite);
	}

	public void AddPlanToSiteDB(int siteId, string? planUrl, string? planName)
	{
		var site = App.DataService.Sites.FirstOrDefault(t => t.Id == siteId);
		var tempResultSite = site.Clone() as SiteModel;
		tempResultSite.ExtraModel ??= new SiteExtraModel();

		tempResultSite.ExtraModel.Plans.Add(new SiteImage { Name = planName, URL = planUrl });
		App.RequestService.SetSite(tempResultSite);
	}

	/// <summary>
	/// Matches the entry by its URL. Unlike the add methods, it does not create ExtraModel, so a
	/// site without one throws here.
	/// </summary>
	public void DeleteImageFromSiteDB(int siteId, string imageUid)
	{
		var site = App.DataService.Sites.FirstOrDefault(t => t.Id == siteId);
		var tempResultSite = site.Clone() as SiteModel;
		tempResultSite.ExtraModel.Images.Remove(tempResultSite.ExtraModel.Images.FirstOrDefault(t => t.URL == imageUid));
		App.RequestService.SetSite(tempResultSite);
	}

	public void DeletePlanFromSiteDB(int siteId, string planUid)
	{
		var site = App.DataService.Sites.FirstOrDefault(t => t.Id == siteId);
		var tempResultSite = site.Clone() as SiteModel;
		tempResultSite.ExtraModel.Plans.Remove(tempResultSite.ExtraModel.Plans.FirstOrDefault(t => t.URL == planUid));
		App.RequestService.SetSite(tempResultSite);
	}

	public uint GetToken() => App.RequestService.GetWebToken();

	public event WebTokenHandler WebTokenReceived;

	/// <summary>
	/// Checks the cache first. On a miss it downloads the body, writes it into the cache folder and
	/// decodes the Bitmap from that written file, so the next call is a cache hit.
	/// </summary>
	public async Task<Bitmap?> LoadFile(int siteId, string? imageUrl, string? token)
	{
		var ImageSource = GetImageCache(siteId, imageUrl);
		if (ImageSource != null) return ImageSource;

		try
		{
			var client = new HttpClient();
			var url = imageUrl ?? "";
			var response = await client.GetAsync(url);
			var multipart = await response.Content.ReadAsByteArrayAsync();
			// The status is checked only after the body is read; an error status throws here,
			// before anything is written, and the method returns null.
			response.EnsureSuccessStatusCode();

			EnsureFolderExist($".cache/images/{siteId}");

			System.IO.File.WriteAllBytes($".cache/images/{siteId}/{getFileName(imageUrl)}.jpg", multipart);
			ImageSource = new Bitmap($".cache/images/{siteId}/{getFileName(imageUrl)}.jpg");
		}
		catch (Exception e)
		{
			Console.WriteLine(e.Message);
		}

		return ImageSource;
	}

	public void DeleteFile(int id)
	{
		App.RequestService.DelFile(id);
	}

	/// <summary>
	/// Sends a GET to the given URL and returns true only on a success status; any exception gives
	/// false.
	/// </summary>
	public async Task<bool> DeleteFile(string? url)
	{
		var result = false;
		try
		{
			var client = new HttpClient();
			var response = await client.GetAsync(url);
			result = response.IsSuccessStatusCode;
		}
		catch (Exception e)
		{
			Console.WriteLine(e.Message);
		}

		return result;
	}

	/// <summary>
	/// Returns null for a null or missing path, for a file over the size limit, or when the request
	/// throws. If AddFile returns null, result.Value throws and the catch leaves result null.
	/// </summary>
	public uint? SaveFile(string? imagePath, int siteId, string? fileName = null)
	{
		uint? result = null;
		if (imagePath is { } p)
		{
			fileName ??= System.IO.Path.GetFileNameWithoutExtension(p);
			if (!System.IO.File.Exists(p)) return null;

			try
			{
				var file = System.IO.File.ReadAllBytes(p);
				// The limit is 3145728 bytes (3 × 1024 × 1024), matching the message shown.
				if (file.Length > 3145728)
				{
					MB.Show(App.StringResourcesService["fileSizeShouldBeLessThanThreeMb"],
						App.StringResourcesService["error"],
						MessageBoxButton.OK, MessageBoxImage.Error, App.MainWindow);
					return null;
				}

				var base64File = Convert.ToBase64String(file);
				result = App.RequestService.AddFile(siteId, fileName, base64File);
				filesToCache.Add(result.Value, imagePath);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		return result;
	}

	/// <summary>
	/// Works only when a FileUploader with Version 1 is configured, and uses that uploader's token.
	/// It posts the file as field "file" named "file.jpg" together with a "token" field to
	/// "{Uri}/UploadFile", and returns the "file.url" value of the JSON reply.
	/// </summary>
	public async Task<string?> SaveFile(string imagePath)
	{
		if (App.ServerOptionsService?.FileUploader is null or { Version: not 1 })
		{
			return null;
		}

		string? result = null;
		System.IO.FileStream? fs = null;
		if (!System.IO.File.Exists(imagePath)) return result;

		try
		{
			var token = App.ServerOptionsService.FileUploader.Token;
			var apiUrl = App.ServerOptionsService.FileUploader.Uri;
			var client = new HttpClient();
			fs = new System.IO.FileStream(imagePath, System.IO.FileMode.Open);
			var content = new MultipartFormDataContent();
			content.Add(new StreamContent(fs), "file", "file.jpg");
			content.Add(new StringContent(token), "token");

			var response = await client.PostAsync($"{apiUrl}/UploadFile", content);
			var respContentStr = await response.Content.ReadAsStringAsync();
			var resp = JsonConvert.DeserializeObject<NetServerResponse>(respContentStr);
			result = resp?.File?.FullPath;
		}
		catch (Exception e)
		{
			Console.WriteLine(e.Message);
		}
		finally
		{
			// Closing in finally releases the opened file whether the post succeeded or threw.
			if (fs != null) fs.Close();
		}

		return result;
	}

	/// <summary>
	/// Invalid base64 or undecodable image data is logged, and null is returned.
	/// </summary>
	public Bitmap? GetBitmapFromFile(FileModel file)
	{
		try
		{
			var data = Convert.FromBase64String(file.FileData);
			using var ms = new System.IO.MemoryStream(data);
			return new Bitmap(ms);
		}
		catch (Exception e)
		{
			App.LogService.Print(e);
		}

		return null;
	}

	/// <summary>
	/// Метод для передачи файлов на сервер (файлопереназначение)
	/// </summary>
	/// <param name="imagePath">Путь к файла для передачи</param>
	/// <param name="token">Токен для авторизации при переадресации файла</param>
	/// <returns>Результат выполнения</returns>
	public async Task<string> SaveFile(string imagePath, string token)
	{
		// Unlike the overload above, this one does not check the uploader version and takes the
		// token from the caller. When no uploader is configured it returns a localized message
		// text instead of a path.
		if (App.ServerOptionsService?.FileUploader is null)
		{
			return App.StringResourcesService["serverDoesNotSupportFileUpload"];
		}

		string? result = null;
		System.IO.FileStream? fs = null;
		if (!System.IO.File.Exists(imagePath)) return result;

		try
		{
			var apiUrl = App.ServerOptionsService.FileUploader.Uri;
			var client = new HttpClient();
			fs = new System.IO.FileStream(imagePath, System.IO.FileMode.Open);
			var content = new MultipartFormDataContent();
			content.Add(new StreamContent(fs), "file", "file.jpg");
			content.Add(new StringContent(token), "token");

			var response = await client.PostAsync($"{apiUrl}/UploadFile", content);
			var respContentStr = await response.Content.ReadAsStringAsync();
			var resp = JsonConvert.DeserializeObject<NetServerResponse>(respContentStr);
			result = resp?.File?.FullPath;
		}
		catch (Exception e)
		{
			Console.WriteLine(e.Message);
		}
		finally
		{
			if (fs != null) fs.Close();
		}

		return result;
	}

	public void EnsureFolderExist(string dir)
	{
		// Creates the folder, with any missing parents, only when it does not exist yet.
		if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
	}

	/// <summary>
	/// Reads the "session" field of the OPERATOR_SAFE_SESSION payload.
	/// </summary>
	public class TokenResponse
	{
		[JsonProperty("session")]
		public string? Token { get; set; }
	}
}
