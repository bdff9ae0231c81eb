/*
 * Downloads the response body at a URL with WebRequest and returns it as a string read by
 * StreamReader.
 */
using System.IO;
using System.Net;

namespace SolraVio.Downloader.Logic.Search
{
	public class UrlSourceRequester : IUrlSourceRequester
	{
		public string RequestSource(string url)
		{
			var request = WebRequest.Create(url);
			using (var response = request.GetResponse())
			{
				using (var streamReader = new StreamReader(response.GetResponseStream()))
				{
					return streamReader.ReadToEnd();
				}
			}
		}
	}
}
