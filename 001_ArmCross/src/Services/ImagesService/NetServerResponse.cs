/*
 * JSON shapes for the reply of the upload endpoint. The SaveFile uploads in ImagesService read
 * only "file.url", which maps to FullPath.
 */
using System;
using Newtonsoft.Json;

namespace ArmCross.Services.ImagesService;

public class NetServerResponse
{
	[JsonProperty("file")]
	public FileResponse? File { get; set; }
	[JsonProperty("result")]
	public int Result { get; set; }
}

public class FileResponse
{
	[JsonProperty("id")]
	public int Id { get; set; }
	[JsonProperty("url")]
	public string FullPath { get; set; }
	[JsonProperty("dateCreated")]
	public DateTime DateCreated { get; set; }
	[JsonProperty("length")]
	public int length { get; set; }
}
