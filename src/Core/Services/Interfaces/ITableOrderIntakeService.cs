/*
 * Processes a list of table tabs, returning a list of ids, and can be reset.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Models.TableOrdering;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface ITableOrderIntakeService
{
    Task<IReadOnlyList<Guid>> ProcessAsync(IReadOnlyList<TableTabDto> tabs);
    void Reset();
}
