/*
 * Data access contract for settlements; the group listing takes includeRejected, which defaults to
 * false.
 */
using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Interfaces;

public interface ISettlementRepository
{
    Task<Settlement?> GetByIdAsync(Guid id);
    Task<List<Settlement>> GetGroupSettlementsAsync(Guid groupId, bool includeRejected = false);
    Task<Settlement> CreateAsync(Settlement settlement);
    Task UpdateAsync(Settlement settlement);
    Task DeleteAsync(Guid id);
}
