using ZallaTia.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using RestfulAPI_SimDatabase;
using static RestfulAPI_SimDatabase.SimulationDatabase;

namespace RestfulAPI_Server.Web.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class FssController : Controller
    {
        private string _folder;

        public FssController(IHostingEnvironment env)
        {
            _folder = env.WebRootPath + "\\UploadFolder";
        }

        private static readonly Dictionary<string, string> _contentTypes = new()
        {
            { ".png",  "image/png" },
            { ".jpg",  "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".gif",  "image/gif" },
            { ".bin",  "application/octet-stream" }
        };

        /// <summary>
        /// This semaphore is separate from the image controller's, so the two controllers do not
        /// block each other.
        /// </summary>
        public static SemaphoreSlim semaphore = new(1, 1);

        public static List<string> allPathDatas = new List<string>();


        [HttpGet("{siteId}/{fileName}")]
        public async Task<IActionResult> DownloadAsync(string siteId, string fileName)
        {
            if (string.IsNullOrWhiteSpace(siteId) || string.IsNullOrWhiteSpace(fileName))
            {
                return NotFound("No matching fss found.(Null)");
            }

            // The file name must contain the site id with SiteID_Word removed, or the request is a
            // 404.
            if (!fileName.Contains(siteId.Replace(SiteID_Word, "")))
            {
                return NotFound("No matching fss found. Site:" + siteId + ", File:" + fileName);
            }

            // Four underscores stand for a directory separator, as in the image download.
            fileName = fileName.Replace("____", Path.DirectorySeparatorChar.ToString());

            if (fileName == null || fileName == "")
            {
                return NotFound("No matching fss found");
            }

            // Get the Range header
            var rangeHeader = Request.Headers["Range"].ToString();

            // Streams in FSS_Controller_Reader are shared, so Seek followed by Read must not
            // interleave with another request.
            await semaphore.WaitAsync();

            try
            {
                var path = Path.Combine(FWFolderPath_API, fileName);

                if (!System.IO.File.Exists(path))
                {
                    return NotFound("No matching fss found");
                }

                var start = (long)0;
                var end = (long)0;

                // The data comes from an already open stream whose mapped value is this path. If
                // no entry matches, indexing [0] throws and the request ends in a 500.
                var fileS = (from x in FSS_Controller_Reader
                             where x.Value == path
                             select x.Key).ToList()[0];

                if (!string.IsNullOrEmpty(rangeHeader))
                {
                    var ranges = rangeHeader.Replace("bytes=", "").Split('-');

                    if (ranges.Length > 1 && string.IsNullOrWhiteSpace(ranges[1]))
                    {
                        // This end is Length, not Length - 1, but it is clamped to the last byte
                        // below.
                        ranges[1] = fileS.Length.ToString();
                    }

                    if (!long.TryParse(ranges[0], out start) || !long.TryParse(ranges[1], out end) || start < 0 || end < start)
                    {
                        return BadRequest("Invalid range format.");
                    }
                }
                else
                {
                    start = 0;
                    end = fileS.Length;
                }

                var fileLength = fileS.Length;

                if (start >= fileLength)
                {
                    return BadRequest("Range start exceeds file length.");
                }

                end = !string.IsNullOrEmpty(rangeHeader) ? Math.Min(end, fileLength - 1) : fileLength - 1;

                // Try read data
                 fileS.Seek(start, SeekOrigin.Begin);

                var partialContent = new byte[end - start + 1];

                var read = await fileS.ReadAsync(partialContent, 0, partialContent.Length);

                // Wraps only the bytes actually read, starting at position 0, so no rewind is
                // needed.
                var ms = new MemoryStream(partialContent, 0, read, writable: false, publiclyVisible: true);

                // Set the status code to 206 (Partial Content)
                Response.StatusCode = 206;
                Response.Headers.Add("Content-Range", $"bytes {start}-{end}/{fileLength}");

                // An unknown extension throws here and ends in a 500.
                return new FileStreamResult(ms, _contentTypes[Path.GetExtension(path).ToLowerInvariant()]);
            }
            catch (IOException ex)
            {
                return StatusCode(500, $"Error accessing file: {fileName}. Details: {ex.Message}");
            }
            catch (FormatException ex)
            {
                return BadRequest($"Invalid range format for file: {fileName}. Details: {ex.Message}");
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"An unexpected error occurred while processing file: {fileName}. Details: {ex.Message}");
            }
            finally
            {
                semaphore.Release();
            }
        }
    }
}
