/*
 * Returns audit log entries newest first, optionally filtered by exact entity type and entity id,
 * paged with skip and take over the filtered set.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SimMiddleware.Core.Domain;
using SimMiddleware.Infrastructure.Persistence;

namespace SimMiddleware.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AuditController : ControllerBase
{
    private readonly AppDbContext _db;

    public AuditController(AppDbContext db)
    {
        _db = db;
    }

    [HttpGet]
    public async Task<ActionResult<List<AuditLog>>> GetAll(
        [FromQuery] string? entityType = null,
        [FromQuery] string? entityId = null,
        [FromQuery] int skip = 0,
        [FromQuery] int take = 100)
    {
        var query = _db.AuditLogs.AsQueryable();

        // A null or empty filter is ignored rather than matching empty values.
        if (!string.IsNullOrEmpty(entityType))
            query = query.Where(a => a.EntityType == entityType);

        if (!string.IsNullOrEmpty(entityId))
            query = query.Where(a => a.EntityId == entityId);

        // Sorting before Skip/Take keeps pages ordered by CreatedAt; the defaults return the 100
        // newest matching rows.
        var logs = await query
            .OrderByDescending(a => a.CreatedAt)
            .Skip(skip)
            .Take(take)
            .ToListAsync();

        return logs;
    }
}
