using ZallaTia.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using RestfulAPI_SimDatabase;
using static RestfulAPI_SimDatabase.SimulationDatabase;

namespace RestfulAPI_Server.Web.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class OSDImagesController : Controller
    {

        private MemoryStream memoryStream=new();

        public OSDImagesController(IHostingEnvironment env)
        {
        }

        private static readonly Dictionary<string, string> _contentTypes = new()
        {
            { ".png",  "image/png" },
            { ".jpg",  "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".gif",  "image/gif" },
            { ".bin",  "application/octet-stream" }
        };

        public static SemaphoreSlim semaphore = new(1, 1);

        public static List<string> allPathDatas = new List<string>();

        [HttpGet("{fileName}")]
        public async Task<IActionResult> DownloadAsync(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return NotFound("No matching image found.(Null)");
            }

            // Four underscores in the route segment stand for a directory separator, so
            // "a____b.png" reads the file "b.png" in subfolder "a".
            fileName = fileName.Replace("____", Path.DirectorySeparatorChar.ToString());

            // Get the Range header
            var rangeHeader = Request.Headers["Range"].ToString();

            // The semaphore is static, so only one download across all requests of this controller
            // runs at a time; finally always releases it.
            await semaphore.WaitAsync();
            try
            {
                // The full path must stay under the image root. The trailing separator keeps a
                // sibling folder whose name only starts with the root name from passing.
                var path = Path.GetFullPath(Path.Combine(DB_OSDImage_Path, fileName));
                var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(DB_OSDImage_Path)) + Path.DirectorySeparatorChar;

                if (!path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                {
                    return NotFound("No matching image found");
                }

                if (!System.IO.File.Exists(path))
                {
                    return NotFound("No matching image found");
                }

                var start = (long)0;
                var end = (long)0;
                var fileLength = (long)0;

                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fileLength = stream.Length;

                    if (!string.IsNullOrEmpty(rangeHeader))
                    {
                        var ranges = rangeHeader.Replace("bytes=", "").Split('-');

                        // An open-ended range runs to the last byte: for a 1000-byte file,
                        // "bytes=100-" gives end 999.
                        if (ranges.Length > 1 && string.IsNullOrWhiteSpace(ranges[1]))
                        {
                            ranges[1] = (fileLength - 1).ToString();
                        }

                        // A suffix range such as "bytes=-500" has an empty start and is rejected
                        // here.
                        if (!long.TryParse(ranges[0], out start) || !long.TryParse(ranges[1], out end) || start < 0 || end < start)
                        {
                            return BadRequest("Invalid range format.");
                        }
                    }
                    else
                    {
                        start = 0;
                        end = fileLength;
                    }

                    // This also rejects every request for an empty file, since start 0 equals
                    // length 0.
                    if (start >= fileLength)
                    {
                        return BadRequest("Range start exceeds file length.");
                    }

                    // End is clamped to the last byte index. For a 1000-byte file, "bytes=0-5000"
                    // sends bytes 0-999, and no header sends the whole file.
                    end = !string.IsNullOrEmpty(rangeHeader) ? Math.Min(end, fileLength - 1) : fileLength - 1;

                    // Try read data
                    stream.Seek(start, SeekOrigin.Begin);

                    // The range is inclusive, so bytes 100-199 need 100 bytes.
                    var partialContent = new byte[end - start + 1];

                    var read = await stream.ReadAsync(partialContent, 0, partialContent.Length);

                    await memoryStream.WriteAsync(partialContent, 0, read);

                    // Rewind so the result streams from the first copied byte; the file stream is
                    // already closed when the response is written.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                }
                // Set the status code to 206 (Partial Content)
                Response.StatusCode = 206;

                // Status is 206 even when the whole file is sent.
                Response.Headers.Add("Content-Range", $"bytes {start}-{end}/{fileLength}");

                // An extension missing from the table throws here and ends in a 500.
                return new FileStreamResult(memoryStream, _contentTypes[Path.GetExtension(path).ToLowerInvariant()]);
            }
            catch (IOException ex)
            {
                return StatusCode(500, $"Error accessing image: {fileName}. Details: {ex.Message}");
            }
            catch (FormatException ex)
            {
                return BadRequest($"Invalid range format for image: {fileName}. Details: {ex.Message}");
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"An unexpected error occurred while processing image: {fileName}. Details: {ex.Message}");
            }
            finally
            {
                semaphore.Release();
            }
        }
    }
}
