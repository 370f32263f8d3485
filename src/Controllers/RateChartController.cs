/*
 * Passes rate chart reads, saves, Excel imports and demo downloads to the rate chart service,
 * supplying the caller's center and user ids from claims. Uploads are checked for presence and for
 * an .xlsx or .xls extension before the service sees them. Rejected uploads come back as HTTP 200
 * with a code and message rather than an error status.
 */
using DairyPro.API.Models.Request;
using DairyPro.API.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DairyPro.API.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class RateChartController : ControllerBase
    {
        private readonly IRateChartService _service;

        public RateChartController(IRateChartService service)
        {
            _service = service;
        }

        /// <summary>
        /// A missing claim yields 0; a non-numeric claim throws.
        /// </summary>
        private int GetCenterId()
            => int.Parse(User.FindFirst("centerId")?.Value ?? "0");
        private int GetUserId()
            => int.Parse(User.FindFirst(
                "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier"
               )?.Value ?? "0");

        /// <summary>
        /// GET /api/RateChart/{milkTypeId}
        /// </summary>
        [HttpGet("{milkTypeId:int}")]
        public async Task<IActionResult> Get(int milkTypeId)
        {
            var result = await _service.GetAsync(GetCenterId(), milkTypeId);
            return Ok(result);
        }

        /// <summary>
        /// POST /api/RateChart
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Save(
            [FromBody] SaveRateChartRequest request)
        {
            // Invalid model state returns 400 with the validation errors and the service is never
            // called.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var result = await _service.SaveAsync(
                GetCenterId(), GetUserId(), request);
            return Ok(result);
        }

        /// <summary>
        /// POST /api/RateChart/import/{milkTypeId}
        /// Upload Excel (.xlsx or .xls) file with rates
        /// </summary>
        [HttpPost("import/{milkTypeId:int}")]
        public async Task<IActionResult> ImportExcel(
            int milkTypeId,
            IFormFile file)
        {
            // A null or zero-length upload is rejected with code NO_FILE.
            if (file == null || file.Length == 0)
                return Ok(new { success = false, code = "NO_FILE", message = "No file uploaded." });

            // Lower-casing makes the check case-insensitive, so "Rates.XLSX" passes; a name
            // without an extension gives an empty string and fails.
            var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
            if (ext != ".xlsx" && ext != ".xls")
                return Ok(new { success = false, code = "INVALID_TYPE", message = "Only .xlsx or .xls files are supported." });

            var result = await _service.ImportExcelAsync(
                GetCenterId(), GetUserId(), milkTypeId, file);
            return Ok(result);
        }

        /// <summary>
        /// GET /api/RateChart/demo/{milkTypeId}
        /// Download demo Excel file
        /// </summary>
        [HttpGet("demo/{milkTypeId:int}")]
        public async Task<IActionResult> DownloadDemo(int milkTypeId)
        {
            var bytes = await _service.GetDemoExcelAsync(milkTypeId);
            // Id 2 gets the Buffalo-named file and every other id the Cow-named one, while the
            // bytes come from the service for the same id.
            var fileName = milkTypeId == 2
                ? "DairyPro_Buffalo_RateChart_Demo.xlsx"
                : "DairyPro_Cow_RateChart_Demo.xlsx";

            return File(
                bytes,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                fileName);
        }
    }
}
