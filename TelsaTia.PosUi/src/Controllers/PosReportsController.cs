/*
 * Lists the till's report catalog and runs a chosen report by key, returning either result in an
 * ApiResponse.
 */
using TelsaTia.Application.Reports;
using TelsaTia.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TelsaTia.PosUi.Controllers;

/// <summary>The cashier's own slice of reporting, evaluated on the server.</summary>
[ApiController]
[Route("api/pos/reports")]
[Authorize]
public sealed class PosReportsController : ControllerBase
{
    /// <summary>
    /// The list is the static TillReportService.Catalog, so this action needs no injected service.
    /// </summary>
    [HttpGet]
    public ApiResponse<IReadOnlyList<ReportInfoDto>> List() =>
        ApiResponse<IReadOnlyList<ReportInfoDto>>.Ok(TillReportService.Catalog);

    [HttpGet("{key}")]
    public async Task<ApiResponse<ReportTable>> Run(string key,
        [FromServices] TillReportService svc, CancellationToken ct) =>
        ApiResponse<ReportTable>.Ok(await svc.RunAsync(key, ct));
}
