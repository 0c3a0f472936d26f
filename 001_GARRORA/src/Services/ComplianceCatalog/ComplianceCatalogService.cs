/*
 * Maintains a compliance catalog through Entity Framework Core: categories group definitions, and
 * each definition owns versioned workflow templates with ordered steps and evidence requirements,
 * rules built from criteria, and due-date schedules. Read methods project rows into DTOs without
 * tracking, while save methods load or create tracked entities, normalize text, and persist with
 * one SaveChangesAsync before building their result. EvaluateApplicabilityAsync tests a client's
 * organization, profile and state against each active definition's rules through EvaluateCriterion
 * and two comparison helpers, and logs every rule it evaluates. BatchGenerateJobsAsync expands
 * chosen definitions into pending jobs, steps and tasks, with due dates moved off weekends.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;

namespace GARRORA.Services.ComplianceCatalog
{
    /// <summary>
    /// Holds no state of its own beyond the context, so every effect of a call lives either in the
    /// database or in the context's change tracker.
    /// </summary>
    public class ComplianceCatalogService : IComplianceCatalogService
    {
        /// <summary>
        /// Shared by every method. Entities loaded without AsNoTracking stay tracked, so whatever a
        /// method modifies on them is written by the next SaveChangesAsync on this same context.
        /// </summary>
        private readonly GarroraDbContext _context;

        public ComplianceCatalogService(GarroraDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Lists all categories alphabetically by name. The definition count is computed inside the
        /// query's projection, so the definitions themselves are never loaded.
        /// </summary>
        public async Task<List<ComplianceCategoryDto>> GetCategoriesAsync()
        {
            return await _context.ComplianceCategories
                .AsNoTracking()
                .OrderBy(c => c.Name)
                .Select(c => new ComplianceCategoryDto(
                    c.Id,
                    c.Code,
                    c.Name,
                    c.Description,
                    c.Definitions.Count,
                    c.CreatedAt
                ))
                .ToListAsync();
        }

        /// <summary>
        /// Upserts a category. A non-empty Id updates the existing row and throws if no row has it;
        /// a null or Guid.Empty Id creates a new category with a fresh Id and the current UTC time.
        /// </summary>
        public async Task<ComplianceCategoryDto> SaveCategoryAsync(SaveComplianceCategoryDto dto)
        {
            ComplianceCategory category;
            if (dto.Id.HasValue && dto.Id.Value != Guid.Empty)
            {
                category = await _context.ComplianceCategories.FirstOrDefaultAsync(c => c.Id == dto.Id.Value)
                    ?? throw new InvalidOperationException("Category not found.");
            }
            else
            {
                category = new ComplianceCategory
                {
                    Id = Guid.NewGuid(),
                    CreatedAt = DateTime.UtcNow
                };
                await _context.ComplianceCategories.AddAsync(category);
            }

            // Codes are stored trimmed and upper-cased, so ' gst ' and 'GST' both become 'GST'.
            // Names are only trimmed and keep their case.
            category.Code = dto.Code.Trim().ToUpperInvariant();
            category.Name = dto.Name.Trim();
            // A null description stays null, while an all-space description becomes an empty
            // string rather than null.
            category.Description = dto.Description?.Trim();

            await _context.SaveChangesAsync();

            // Counted after saving so the returned DTO matches the stored state; a newly created
            // category always yields a count of 0.
            int count = await _context.ComplianceDefinitions.CountAsync(d => d.CategoryId == category.Id);

            return new ComplianceCategoryDto(category.Id, category.Code, category.Name, category.Description, count, category.CreatedAt);
        }

        /// <summary>
        /// Returns false when the id is unknown and throws when the category still holds any
        /// definitions, whatever their IsActive flag, so a category can only be removed once it is
        /// empty.
        /// </summary>
        public async Task<bool> DeleteCategoryAsync(Guid id)
        {
            // Definitions are included because the emptiness check below reads the loaded
            // collection instead of issuing another query.
            var category = await _context.ComplianceCategories
                .Include(c => c.Definitions)
                .FirstOrDefaultAsync(c => c.Id == id);
                
            if (category is null) return false;

            if (category.Definitions.Any())
            {
                throw new InvalidOperationException("Cannot delete category because it contains active compliance definitions.");
            }

            _context.ComplianceCategories.Remove(category);
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Builds one filtered query, counts it, then sorts and pages it. The count is taken before
        /// Skip and Take, so TotalCount is the number of matching definitions across all pages, not
        /// the size of the returned page.
        /// </summary>
        public async Task<(List<ComplianceDefinitionListItemDto> Definitions, int TotalCount)> GetDefinitionsAsync(ComplianceCatalogFilterDto filter)
        {
            // AsNoTracking because the rows are only projected into DTOs and never modified here.
            var query = _context.ComplianceDefinitions
                .Include(d => d.Category)
                .Include(d => d.Templates)
                .Include(d => d.Rules)
                .Include(d => d.Schedules)
                .AsNoTracking()
                .AsQueryable();

            // The term is trimmed and lower-cased and matched as a substring against code, title,
            // section reference, category name and state, each also lower-cased so the match
            // ignores case. The nullable columns are null-checked before lower-casing.
            if (!string.IsNullOrWhiteSpace(filter.Search))
            {
                string term = filter.Search.Trim().ToLower();
                query = query.Where(d => d.Code.ToLower().Contains(term) ||
                                         d.Title.ToLower().Contains(term) ||
                                         (d.SectionReference != null && d.SectionReference.ToLower().Contains(term)) ||
                                         d.Category.Name.ToLower().Contains(term) ||
                                         (d.JurisdictionState != null && d.JurisdictionState.ToLower().Contains(term)));
            }

            // A Guid.Empty category id is treated the same as no category filter at all.
            if (filter.CategoryId.HasValue && filter.CategoryId.Value != Guid.Empty)
            {
                query = query.Where(d => d.CategoryId == filter.CategoryId.Value);
            }

            // Frequency is compared for equality with the value exactly as supplied, without the
            // trimming or upper-casing applied when definitions are saved.
            if (!string.IsNullOrWhiteSpace(filter.Frequency))
            {
                query = query.Where(d => d.Frequency == filter.Frequency);
            }

            // The nullable booleans act as three-way filters: null skips the filter, while true or
            // false keeps only rows with that value.
            if (filter.IsStatutory.HasValue)
            {
                query = query.Where(d => d.IsStatutory == filter.IsStatutory.Value);
            }

            if (filter.IsActive.HasValue)
            {
                query = query.Where(d => d.IsActive == filter.IsActive.Value);
            }

            // State is also an exact equality match on the supplied text, unlike the search term,
            // which matches substrings.
            if (!string.IsNullOrWhiteSpace(filter.JurisdictionState))
            {
                query = query.Where(d => d.JurisdictionState == filter.JurisdictionState);
            }

            int totalCount = await query.CountAsync();

            // SortBy is lower-cased so keys match regardless of case; null, an empty string or any
            // unrecognized key falls through to the default arm.
            string? sortKey = filter.SortBy?.ToLower();
            // The default arm sorts by CreatedAt when SortDescending is set but by Code otherwise,
            // so flipping SortDescending with no key changes the sort column as well as the
            // direction.
            query = sortKey switch
            {
                "code" => filter.SortDescending ? query.OrderByDescending(d => d.Code) : query.OrderBy(d => d.Code),
                "title" => filter.SortDescending ? query.OrderByDescending(d => d.Title) : query.OrderBy(d => d.Title),
                "category" => filter.SortDescending ? query.OrderByDescending(d => d.Category.Name) : query.OrderBy(d => d.Category.Name),
                "frequency" => filter.SortDescending ? query.OrderByDescending(d => d.Frequency) : query.OrderBy(d => d.Frequency),
                "isstatutory" => filter.SortDescending ? query.OrderByDescending(d => d.IsStatutory) : query.OrderBy(d => d.IsStatutory),
                "isactive" => filter.SortDescending ? query.OrderByDescending(d => d.IsActive) : query.OrderBy(d => d.IsActive),
                _ => filter.SortDescending ? query.OrderByDescending(d => d.CreatedAt) : query.OrderBy(d => d.Code)
            };

            // Out-of-range paging is clamped rather than rejected: a page below 1 becomes 1 and a
            // page size below 1 becomes 10. For page 3 with size 25, Skip passes over (3 - 1) * 25
            // = 50 rows and Take returns up to the next 25.
            int page = filter.Page < 1 ? 1 : filter.Page;
            int pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;

            // The three counts are computed within the query's projection: only current template
            // versions, active rules and active schedules are counted, so superseded or inactive
            // entries do not inflate them.
            var items = await query
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(d => new ComplianceDefinitionListItemDto(
                    d.Id,
                    d.CategoryId,
                    d.Category.Code,
                    d.Category.Name,
                    d.Code,
                    d.Title,
                    d.SectionReference,
                    d.Frequency,
                    d.JurisdictionState,
                    d.IsStatutory,
                    d.IsActive,
                    d.EffectiveFrom,
                    d.EffectiveTo,
                    d.Templates.Count(t => t.IsCurrentVersion),
                    d.Rules.Count(r => r.IsActive),
                    d.Schedules.Count(s => s.IsActive),
                    d.CreatedAt
                ))
                .ToListAsync();

            return (items, totalCount);
        }

        /// <summary>
        /// Loads one definition eagerly with its category, templates (with steps and instantiated
        /// jobs), rules (with criteria) and schedules, untracked, then orders and maps the child
        /// collections in memory. Returns null when no definition has that id.
        /// </summary>
        public async Task<ComplianceDefinitionDetailDto?> GetDefinitionDetailAsync(Guid id)
        {
            var d = await _context.ComplianceDefinitions
                .Include(x => x.Category)
                .Include(x => x.Templates)
                    .ThenInclude(t => t.TemplateSteps)
                .Include(x => x.Templates)
                    .ThenInclude(t => t.InstantiatedJobs)
                .Include(x => x.Rules)
                    .ThenInclude(r => r.Criteria)
                .Include(x => x.Schedules)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);

            if (d is null) return null;

            // Templates are ordered newest version first, rules by rule code and schedules by
            // name. Each child summary repeats the parent's code and title from d, so a nested DTO
            // can be displayed without looking up its parent.
            return new ComplianceDefinitionDetailDto(
                d.Id,
                d.CategoryId,
                d.Category.Code,
                d.Category.Name,
                d.OrganizationId,
                d.Code,
                d.Title,
                d.SectionReference,
                d.Frequency,
                d.JurisdictionState,
                d.IsStatutory,
                d.IsActive,
                d.EffectiveFrom,
                d.EffectiveTo,
                d.CreatedAt,
                d.UpdatedAt,
                d.Templates
                    .OrderByDescending(t => t.VersionNumber)
                    .Select(t => new ComplianceTemplateSummaryDto(
                        t.Id,
                        t.ComplianceDefinitionId,
                        d.Code,
                        d.Title,
                        t.VersionNumber,
                        t.Title,
                        t.IsCurrentVersion,
                        t.EffectiveFrom,
                        t.TemplateSteps.Count,
                        t.InstantiatedJobs.Count,
                        t.CreatedAt
                    )).ToList(),
                d.Rules
                    .OrderBy(r => r.RuleCode)
                    .Select(r => new ComplianceRuleSummaryDto(
                        r.Id,
                        r.ComplianceDefinitionId,
                        d.Code,
                        d.Title,
                        r.RuleCode,
                        r.Description,
                        r.IsActive,
                        r.EffectiveFrom,
                        r.EffectiveTo,
                        r.Criteria.Count,
                        r.Criteria.Select(c => new RuleCriteriaDto(c.Id, c.RuleId, c.FieldName, c.Operator, c.TargetValue)).ToList(),
                        r.CreatedAt
                    )).ToList(),
                d.Schedules
                    .OrderBy(s => s.ScheduleName)
                    .Select(s => new ComplianceScheduleSummaryDto(
                        s.Id,
                        s.ComplianceDefinitionId,
                        d.Code,
                        d.Title,
                        s.ScheduleName,
                        s.DueDayOffset,
                        s.AdjustForHolidays,
                        s.ReminderDaysBeforeDue,
                        s.EscalationDaysOverdue,
                        s.IsActive,
                        s.CreatedAt
                    )).ToList()
            );
        }

        /// <summary>
        /// Upserts a definition and returns its reloaded detail. Creating first checks that no
        /// stored definition already has the normalized code and throws if one does; updating loads
        /// the row, throws if it is missing and stamps UpdatedAt. Both paths then overwrite every
        /// editable field from the DTO.
        /// </summary>
        public async Task<ComplianceDefinitionDetailDto> SaveDefinitionAsync(SaveComplianceDefinitionDto dto)
        {
            ComplianceDefinition definition;
            if (dto.Id.HasValue && dto.Id.Value != Guid.Empty)
            {
                definition = await _context.ComplianceDefinitions.FirstOrDefaultAsync(d => d.Id == dto.Id.Value)
                    ?? throw new InvalidOperationException("Compliance definition not found.");
                
                definition.UpdatedAt = DateTime.UtcNow;
            }
            else
            {
                // The code is normalized exactly as it is stored below, so a new ' abc ' clashes
                // with an existing 'ABC'.
                bool existing = await _context.ComplianceDefinitions.AnyAsync(d => d.Code == dto.Code.Trim().ToUpperInvariant());
                if (existing)
                {
                    throw new InvalidOperationException($"Compliance code '{dto.Code}' already exists in catalog.");
                }

                definition = new ComplianceDefinition
                {
                    Id = Guid.NewGuid(),
                    CreatedAt = DateTime.UtcNow
                };
                await _context.ComplianceDefinitions.AddAsync(definition);
            }

            // CategoryId and OrganizationId are assigned as given without a lookup here; the
            // category's code and name only appear in the result because the detail query reloads
            // them after saving.
            definition.CategoryId = dto.CategoryId;
            definition.OrganizationId = dto.OrganizationId;
            definition.Code = dto.Code.Trim().ToUpperInvariant();
            definition.Title = dto.Title.Trim();
            definition.SectionReference = dto.SectionReference?.Trim();
            // Frequency is upper-cased like the code, so 'monthly' is stored as 'MONTHLY'.
            definition.Frequency = dto.Frequency.Trim().ToUpperInvariant();
            // Blank or whitespace-only states are stored as null, whereas a blank SectionReference
            // is trimmed to an empty string and kept.
            definition.JurisdictionState = string.IsNullOrWhiteSpace(dto.JurisdictionState) ? null : dto.JurisdictionState.Trim();
            definition.IsStatutory = dto.IsStatutory;
            definition.IsActive = dto.IsActive;
            // Date pickers give local or unspecified kinds; PostgreSQL takes UTC only.
            definition.EffectiveFrom = dto.EffectiveFrom is { } from ? DateTime.SpecifyKind(from, DateTimeKind.Utc) : null;
            // SpecifyKind relabels the value as UTC without shifting its clock time, so a date
            // picked as midnight is stored as midnight UTC.
            definition.EffectiveTo = dto.EffectiveTo is { } to ? DateTime.SpecifyKind(to, DateTimeKind.Utc) : null;

            await _context.SaveChangesAsync();

            // Reloaded through GetDefinitionDetailAsync so the caller gets category names and
            // child summaries; the null-forgiving operator assumes the row just saved is found
            // again by its id.
            var detail = await GetDefinitionDetailAsync(definition.Id);
            return detail!;
        }

        /// <summary>
        /// Throws when any template version of the definition has instantiated jobs; otherwise
        /// removes the definition and returns true, or returns false when the id is unknown.
        /// </summary>
        public async Task<bool> DeleteDefinitionAsync(Guid id)
        {
            var definition = await _context.ComplianceDefinitions
                .Include(d => d.Templates)
                    .ThenInclude(t => t.InstantiatedJobs)
                .FirstOrDefaultAsync(d => d.Id == id);
            
            if (definition is null) return false;

            // Both levels come from the Include chain above, so this check runs in memory over
            // every template version, not only the current one.
            bool hasJobs = definition.Templates.Any(t => t.InstantiatedJobs.Any());
            if (hasJobs)
            {
                throw new InvalidOperationException("Cannot delete compliance definition that has instantiated compliance jobs in history.");
            }

            _context.ComplianceDefinitions.Remove(definition);
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Lists every template version of a definition, newest first, with step and job counts
        /// computed by the query; an unknown definition id yields an empty list.
        /// </summary>
        public async Task<List<ComplianceTemplateSummaryDto>> GetTemplatesForDefinitionAsync(Guid definitionId)
        {
            return await _context.ComplianceTemplates
                .Include(t => t.ComplianceDefinition)
                .Include(t => t.TemplateSteps)
                .Include(t => t.InstantiatedJobs)
                .AsNoTracking()
                .Where(t => t.ComplianceDefinitionId == definitionId)
                .OrderByDescending(t => t.VersionNumber)
                .Select(t => new ComplianceTemplateSummaryDto(
                    t.Id,
                    t.ComplianceDefinitionId,
                    t.ComplianceDefinition.Code,
                    t.ComplianceDefinition.Title,
                    t.VersionNumber,
                    t.Title,
                    t.IsCurrentVersion,
                    t.EffectiveFrom,
                    t.TemplateSteps.Count,
                    t.InstantiatedJobs.Count,
                    t.CreatedAt
                )).ToListAsync();
        }

        /// <summary>
        /// Returns a template's steps in StepSequence order, each with its evidence requirements
        /// projected within the same query; an unknown template id yields an empty list.
        /// </summary>
        public async Task<List<TemplateStepDetailDto>> GetTemplateStepsAsync(Guid templateId)
        {
            return await _context.TemplateSteps
                .Include(s => s.EvidenceRequirements)
                .AsNoTracking()
                .Where(s => s.TemplateId == templateId)
                .OrderBy(s => s.StepSequence)
                .Select(s => new TemplateStepDetailDto(
                    s.Id,
                    s.TemplateId,
                    s.StepSequence,
                    s.Title,
                    s.Description,
                    s.RequiresApproval,
                    s.RequiredApprovalLevelRank,
                    s.EvidenceRequirements.Select(e => new TemplateEvidenceRequirementDto(
                        e.Id,
                        e.TemplateStepId,
                        e.EvidenceName,
                        e.ExpectedClassification,
                        e.IsMandatory
                    )).ToList()
                )).ToListAsync();
        }

        /// <summary>
        /// Never edits an existing template. It creates the next version, makes it the only current
        /// one, and writes the requested steps and evidence as new rows, all in one
        /// SaveChangesAsync; a missing definition throws before anything is staged.
        /// </summary>
        public async Task<ComplianceTemplateSummaryDto> CreateNewTemplateVersionAsync(CreateNewTemplateVersionDto dto)
        {
            var def = await _context.ComplianceDefinitions
                .Include(d => d.Templates)
                .FirstOrDefaultAsync(d => d.Id == dto.ComplianceDefinitionId)
                ?? throw new InvalidOperationException("Compliance definition not found.");

            // Numbering continues from the highest version already stored: with versions 1, 2 and
            // 4 present the new one is 5, and with none it is 1.
            int maxVersion = def.Templates.Any() ? def.Templates.Max(t => t.VersionNumber) : 0;
            int nextVersion = maxVersion + 1;

            // Every earlier version loses its current flag in the same save as the insert, so once
            // the save succeeds exactly one version of this definition is flagged current.
            foreach (var t in def.Templates)
            {
                t.IsCurrentVersion = false;
            }

            // An EffectiveFrom left at default(DateTime) is replaced with the current UTC time;
            // any other value is stored as given.
            var newTemplate = new ComplianceTemplate
            {
                Id = Guid.NewGuid(),
                ComplianceDefinitionId = def.Id,
                VersionNumber = nextVersion,
                Title = dto.Title.Trim(),
                IsCurrentVersion = true,
                EffectiveFrom = dto.EffectiveFrom == default ? DateTime.UtcNow : dto.EffectiveFrom,
                CreatedAt = DateTime.UtcNow
            };
            await _context.ComplianceTemplates.AddAsync(newTemplate);

            // Steps are renumbered 1, 2, 3 after sorting by the requested sequence, so requested
            // sequences 10, 20, 30 or 5, 5, 9 both become 1, 2, 3; ties keep request order because
            // OrderBy is stable.
            int seq = 1;
            foreach (var stepDto in dto.Steps.OrderBy(s => s.StepSequence))
            {
                var step = new TemplateStep
                {
                    Id = Guid.NewGuid(),
                    TemplateId = newTemplate.Id,
                    StepSequence = seq++,
                    Title = stepDto.Title.Trim(),
                    Description = stepDto.Description?.Trim(),
                    RequiresApproval = stepDto.RequiresApproval,
                    RequiredApprovalLevelRank = stepDto.RequiredApprovalLevelRank,
                    CreatedAt = DateTime.UtcNow
                };
                await _context.TemplateSteps.AddAsync(step);

                // A step whose evidence list is null simply gets no requirements.
                if (stepDto.EvidenceRequirements != null)
                {
                    foreach (var evidDto in stepDto.EvidenceRequirements)
                    {
                        // Evidence names are trimmed, and a blank classification defaults to
                        // 'STANDARD'.
                        var evid = new TemplateEvidenceRequirement
                        {
                            Id = Guid.NewGuid(),
                            TemplateStepId = step.Id,
                            EvidenceName = evidDto.EvidenceName.Trim(),
                            ExpectedClassification = string.IsNullOrWhiteSpace(evidDto.ExpectedClassification) ? "STANDARD" : evidDto.ExpectedClassification.Trim(),
                            IsMandatory = evidDto.IsMandatory,
                            CreatedAt = DateTime.UtcNow
                        };
                        await _context.TemplateEvidenceRequirements.AddAsync(evid);
                    }
                }
            }

            await _context.SaveChangesAsync();

            // Built from the request rather than reread: the step count is the number of steps
            // supplied, and the job count is 0 because the version is brand new.
            return new ComplianceTemplateSummaryDto(
                newTemplate.Id,
                newTemplate.ComplianceDefinitionId,
                def.Code,
                def.Title,
                newTemplate.VersionNumber,
                newTemplate.Title,
                newTemplate.IsCurrentVersion,
                newTemplate.EffectiveFrom,
                dto.Steps.Count,
                0,
                newTemplate.CreatedAt
            );
        }

        /// <summary>
        /// Lists a definition's rules ordered by rule code, each with its criteria projected within
        /// the same query.
        /// </summary>
        public async Task<List<ComplianceRuleSummaryDto>> GetRulesForDefinitionAsync(Guid definitionId)
        {
            return await _context.ComplianceRules
                .Include(r => r.ComplianceDefinition)
                .Include(r => r.Criteria)
                .AsNoTracking()
                .Where(r => r.ComplianceDefinitionId == definitionId)
                .OrderBy(r => r.RuleCode)
                .Select(r => new ComplianceRuleSummaryDto(
                    r.Id,
                    r.ComplianceDefinitionId,
                    r.ComplianceDefinition.Code,
                    r.ComplianceDefinition.Title,
                    r.RuleCode,
                    r.Description,
                    r.IsActive,
                    r.EffectiveFrom,
                    r.EffectiveTo,
                    r.Criteria.Count,
                    r.Criteria.Select(c => new RuleCriteriaDto(c.Id, c.RuleId, c.FieldName, c.Operator, c.TargetValue)).ToList(),
                    r.CreatedAt
                )).ToListAsync();
        }

        /// <summary>
        /// Upserts a rule and replaces its criteria wholesale: on update every existing criterion
        /// is removed and the request's list inserted afresh. The definition id is set only when
        /// creating, so an update keeps the rule under its original definition whatever the request
        /// says.
        /// </summary>
        public async Task<ComplianceRuleSummaryDto> SaveRuleAsync(SaveComplianceRuleDto dto)
        {
            ComplianceRule rule;
            if (dto.Id.HasValue && dto.Id.Value != Guid.Empty)
            {
                rule = await _context.ComplianceRules
                    .Include(r => r.Criteria)
                    .FirstOrDefaultAsync(r => r.Id == dto.Id.Value)
                    ?? throw new InvalidOperationException("Compliance rule not found.");
                
                rule.UpdatedAt = DateTime.UtcNow;
                // The removal is only staged in the tracker and is carried out by the same
                // SaveChangesAsync as the new inserts and field changes below.
                _context.RuleCriteria.RemoveRange(rule.Criteria);
            }
            else
            {
                rule = new ComplianceRule
                {
                    Id = Guid.NewGuid(),
                    ComplianceDefinitionId = dto.ComplianceDefinitionId,
                    CreatedAt = DateTime.UtcNow
                };
                await _context.ComplianceRules.AddAsync(rule);
            }

            rule.OrganizationId = dto.OrganizationId;
            rule.RuleCode = dto.RuleCode.Trim().ToUpperInvariant();
            rule.Description = dto.Description.Trim();
            rule.IsActive = dto.IsActive;
            rule.EffectiveFrom = dto.EffectiveFrom;
            rule.EffectiveTo = dto.EffectiveTo;

            // An empty criteria list leaves the rule with no criteria, which
            // EvaluateApplicabilityAsync treats as an unconditional match.
            foreach (var critDto in dto.Criteria)
            {
                // Operators are stored upper-cased, while field names and target values are only
                // trimmed; EvaluateCriterion lower-cases field names itself when matching.
                var crit = new RuleCriteria
                {
                    Id = Guid.NewGuid(),
                    RuleId = rule.Id,
                    FieldName = critDto.FieldName.Trim(),
                    Operator = critDto.Operator.Trim().ToUpperInvariant(),
                    TargetValue = critDto.TargetValue.Trim(),
                    CreatedAt = DateTime.UtcNow
                };
                await _context.RuleCriteria.AddAsync(crit);
            }

            await _context.SaveChangesAsync();

            // FindAsync can be answered from the tracker without a query when the definition is
            // already loaded; if no definition is found the code and title fall back to empty
            // strings.
            var def = await _context.ComplianceDefinitions.FindAsync(rule.ComplianceDefinitionId);
            // The criteria in the result are rebuilt from the request's values, with Guid.Empty in
            // place of each new criterion id.
            return new ComplianceRuleSummaryDto(
                rule.Id,
                rule.ComplianceDefinitionId,
                def?.Code ?? string.Empty,
                def?.Title ?? string.Empty,
                rule.RuleCode,
                rule.Description,
                rule.IsActive,
                rule.EffectiveFrom,
                rule.EffectiveTo,
                dto.Criteria.Count,
                dto.Criteria.Select(c => new RuleCriteriaDto(Guid.Empty, rule.Id, c.FieldName, c.Operator, c.TargetValue)).ToList(),
                rule.CreatedAt
            );
        }

        /// <summary>
        /// Returns false for an unknown id; otherwise stages the removal of the rule's criteria and
        /// then the rule itself, and both deletions are written by one SaveChangesAsync.
        /// </summary>
        public async Task<bool> DeleteRuleAsync(Guid ruleId)
        {
            var rule = await _context.ComplianceRules
                .Include(r => r.Criteria)
                .FirstOrDefaultAsync(r => r.Id == ruleId);
            
            if (rule is null) return false;

            _context.RuleCriteria.RemoveRange(rule.Criteria);
            _context.ComplianceRules.Remove(rule);
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Lists a definition's schedules ordered by name, with the parent's code and title
        /// projected alongside.
        /// </summary>
        public async Task<List<ComplianceScheduleSummaryDto>> GetSchedulesForDefinitionAsync(Guid definitionId)
        {
            return await _context.ComplianceSchedules
                .Include(s => s.ComplianceDefinition)
                .AsNoTracking()
                .Where(s => s.ComplianceDefinitionId == definitionId)
                .OrderBy(s => s.ScheduleName)
                .Select(s => new ComplianceScheduleSummaryDto(
                    s.Id,
                    s.ComplianceDefinitionId,
                    s.ComplianceDefinition.Code,
                    s.ComplianceDefinition.Title,
                    s.ScheduleName,
                    s.DueDayOffset,
                    s.AdjustForHolidays,
                    s.ReminderDaysBeforeDue,
                    s.EscalationDaysOverdue,
                    s.IsActive,
                    s.CreatedAt
                )).ToListAsync();
        }

        /// <summary>
        /// Upserts a schedule the same way rules are saved: the definition id is fixed at creation,
        /// every other field is overwritten on each save, and the result is built from the saved
        /// entity plus a lookup of the parent's code and title.
        /// </summary>
        public async Task<ComplianceScheduleSummaryDto> SaveScheduleAsync(SaveComplianceScheduleDto dto)
        {
            ComplianceSchedule schedule;
            if (dto.Id.HasValue && dto.Id.Value != Guid.Empty)
            {
                schedule = await _context.ComplianceSchedules.FirstOrDefaultAsync(s => s.Id == dto.Id.Value)
                    ?? throw new InvalidOperationException("Compliance schedule not found.");
                schedule.UpdatedAt = DateTime.UtcNow;
            }
            else
            {
                schedule = new ComplianceSchedule
                {
                    Id = Guid.NewGuid(),
                    ComplianceDefinitionId = dto.ComplianceDefinitionId,
                    CreatedAt = DateTime.UtcNow
                };
                await _context.ComplianceSchedules.AddAsync(schedule);
            }

            schedule.OrganizationId = dto.OrganizationId;
            schedule.ScheduleName = dto.ScheduleName.Trim();
            // The offsets are stored without range checks. DueDayOffset is later added to a
            // period's end date, so a value of 20 means a due date twenty days after the period
            // closes.
            schedule.DueDayOffset = dto.DueDayOffset;
            schedule.AdjustForHolidays = dto.AdjustForHolidays;
            schedule.ReminderDaysBeforeDue = dto.ReminderDaysBeforeDue;
            schedule.EscalationDaysOverdue = dto.EscalationDaysOverdue;
            schedule.IsActive = dto.IsActive;

            await _context.SaveChangesAsync();

            var def = await _context.ComplianceDefinitions.FindAsync(schedule.ComplianceDefinitionId);
            return new ComplianceScheduleSummaryDto(
                schedule.Id,
                schedule.ComplianceDefinitionId,
                def?.Code ?? string.Empty,
                def?.Title ?? string.Empty,
                schedule.ScheduleName,
                schedule.DueDayOffset,
                schedule.AdjustForHolidays,
                schedule.ReminderDaysBeforeDue,
                schedule.EscalationDaysOverdue,
                schedule.IsActive,
                schedule.CreatedAt
            );
        }

        /// <summary>
        /// Returns false for an unknown id; otherwise deletes the schedule and returns true.
        /// </summary>
        public async Task<bool> DeleteScheduleAsync(Guid scheduleId)
        {
            var schedule = await _context.ComplianceSchedules.FirstOrDefaultAsync(s => s.Id == scheduleId);
            if (schedule is null) return false;

            _context.ComplianceSchedules.Remove(schedule);
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Decides which active definitions apply to one client on the as-of date. A definition
        /// applies when it has no active rules, or when at least one active rule either has no
        /// criteria or has all of its criteria met. Every active rule evaluated adds a
        /// RuleEvaluationLog row, so each call writes to the database.
        /// </summary>
        public async Task<ApplicabilityEvaluationSummaryDto> EvaluateApplicabilityAsync(EvaluateApplicabilityRequestDto request)
        {
            // A null AsOfDate means the current UTC time; the same date filters both definitions
            // and their rules.
            DateTime asOfDate = request.AsOfDate ?? DateTime.UtcNow;

            // The organization and the financial year are both required; either one missing throws
            // before any definition is read.
            var clientOrg = await _context.Organizations
                .Include(o => o.OrganizationType)
                .Include(o => o.ClientProfile)
                .Include(o => o.Addresses)
                .AsNoTracking()
                .FirstOrDefaultAsync(o => o.Id == request.ClientOrganizationId)
                ?? throw new InvalidOperationException("Client organization not found.");

            var fy = await _context.FinancialYears
                .AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == request.FinancialYearId)
                ?? throw new InvalidOperationException("Financial Year not found.");

            var profile = clientOrg.ClientProfile;
            // State comes from the primary address, falling back to the first address as loaded;
            // with no addresses it is null, which state criteria then compare as 'N/A'.
            var primaryAddress = clientOrg.Addresses.FirstOrDefault(a => a.IsPrimary) ?? clientOrg.Addresses.FirstOrDefault();
            string? state = primaryAddress?.State;

            // Effective dates are inclusive at both ends and a null bound is open, so a definition
            // whose EffectiveTo equals the as-of date is still evaluated.
            var activeDefs = await _context.ComplianceDefinitions
                .Include(d => d.Category)
                .Include(d => d.Rules)
                    .ThenInclude(r => r.Criteria)
                .Include(d => d.Templates)
                .Include(d => d.Schedules)
                .AsNoTracking()
                .Where(d => d.IsActive)
                .Where(d => (d.EffectiveFrom == null || d.EffectiveFrom.Value <= asOfDate) && (d.EffectiveTo == null || d.EffectiveTo.Value >= asOfDate))
                .ToListAsync();

            var evaluationResults = new List<RuleEvaluationResultItemDto>();
            var logsToSave = new List<RuleEvaluationLog>();

            foreach (var def in activeDefs)
            {
                // Rule activity and dates are filtered in memory using the same inclusive bounds
                // as the definition query above.
                var activeRules = def.Rules
                    .Where(r => r.IsActive)
                    .Where(r => (r.EffectiveFrom == null || r.EffectiveFrom.Value <= asOfDate) && (r.EffectiveTo == null || r.EffectiveTo.Value >= asOfDate))
                    .ToList();

                // The first current template and the first active schedule are reported as loaded;
                // with no active schedule the due offset falls back to 20 days.
                var currentTemplate = def.Templates.FirstOrDefault(t => t.IsCurrentVersion);
                var activeSchedule = def.Schedules.FirstOrDefault(s => s.IsActive);

                int dueDayOffset = activeSchedule?.DueDayOffset ?? 20;

                // A definition with no active rules is reported as applicable to every client and
                // adds no log rows.
                if (!activeRules.Any())
                {
                    evaluationResults.Add(new RuleEvaluationResultItemDto(
                        def.Id,
                        def.Code,
                        def.Title,
                        def.Category.Code,
                        def.Frequency,
                        IsApplicable: true,
                        ReasonSummary: "Universal Statutory Baseline: No limiting criteria configured.",
                        CriteriaEvaluations: new List<CriteriaEvaluationDetailDto>(),
                        MatchingTemplateId: currentTemplate?.Id,
                        TemplateVersionNumber: currentTemplate?.VersionNumber,
                        HasActiveSchedule: activeSchedule != null,
                        DueDayOffset: dueDayOffset
                    ));
                    continue;
                }

                // Rules are combined with OR and the criteria within a rule with AND. If rule A
                // needs a turnover target and GST registration while rule B needs state IN
                // 'KA,MH', a client that only meets the state matches B, so the definition applies
                // and both rules' details are reported.
                bool anyRuleMet = false;
                var reasons = new List<string>();
                var criteriaDetails = new List<CriteriaEvaluationDetailDto>();

                foreach (var rule in activeRules)
                {
                    bool allCriteriaMet = true;
                    var matchedDetails = new List<string>();
                    var failedDetails = new List<string>();

                    // Every criterion is evaluated even after one fails, so criteriaDetails holds
                    // the outcome of every criterion of every active rule.
                    foreach (var crit in rule.Criteria)
                    {
                        var critEval = EvaluateCriterion(crit, clientOrg, profile, state);
                        criteriaDetails.Add(critEval);

                        if (!critEval.IsMet)
                        {
                            allCriteriaMet = false;
                            failedDetails.Add($"{critEval.FieldName}: {critEval.EvaluationExplanation}");
                        }
                        else
                        {
                            matchedDetails.Add($"{critEval.FieldName}: {critEval.EvaluationExplanation}");
                        }
                    }

                    // A rule with no criteria keeps allCriteriaMet true, skips this branch and is
                    // caught by the next one, which counts it as a match.
                    if (allCriteriaMet && rule.Criteria.Any())
                    {
                        anyRuleMet = true;
                        reasons.Add($"Matched Rule [{rule.RuleCode}]: All criteria satisfied ({string.Join("; ", matchedDetails)}).");
                    }
                    else if (!rule.Criteria.Any())
                    {
                        anyRuleMet = true;
                        reasons.Add($"Matched Rule [{rule.RuleCode}]: No constraints.");
                    }
                    else
                    {
                        reasons.Add($"Rule [{rule.RuleCode}] not met: {string.Join("; ", failedDetails)}.");
                    }

                    // One log row per rule: IsApplicableResult records that rule's own outcome, so
                    // a definition can be applicable while some of its logged rules are false.
                    logsToSave.Add(new RuleEvaluationLog
                    {
                        Id = Guid.NewGuid(),
                        OrganizationId = clientOrg.Id,
                        RuleId = rule.Id,
                        FinancialYearId = fy.Id,
                        IsApplicableResult = allCriteriaMet,
                        EvaluationReason = allCriteriaMet ? "Rule satisfied" : string.Join("; ", failedDetails),
                        EvaluatedAt = DateTime.UtcNow
                    });
                }

                // ReasonSummary joins each rule's line with ' | ' in the order the rules were
                // evaluated.
                evaluationResults.Add(new RuleEvaluationResultItemDto(
                    def.Id,
                    def.Code,
                    def.Title,
                    def.Category.Code,
                    def.Frequency,
                    IsApplicable: anyRuleMet,
                    ReasonSummary: string.Join(" | ", reasons),
                    CriteriaEvaluations: criteriaDetails,
                    MatchingTemplateId: currentTemplate?.Id,
                    TemplateVersionNumber: currentTemplate?.VersionNumber,
                    HasActiveSchedule: activeSchedule != null,
                    DueDayOffset: dueDayOffset
                ));
            }

            // Logs are written in one batch at the end; when no active definition has active
            // rules, nothing is saved.
            if (logsToSave.Any())
            {
                await _context.RuleEvaluationLogs.AddRangeAsync(logsToSave);
                await _context.SaveChangesAsync();
            }

            // With no profile, turnover and employee bracket are null and the registration flags
            // false; GST status comes from a non-blank GSTIN rather than the profile. The last two
            // counts split the results into applicable and not applicable, so together they always
            // equal the first.
            return new ApplicabilityEvaluationSummaryDto(
                clientOrg.Id,
                clientOrg.LegalName,
                clientOrg.PanNumber ?? "N/A",
                clientOrg.Gstin,
                clientOrg.OrganizationType?.Name ?? clientOrg.OrgTypeCode,
                profile?.AnnualTurnoverInr,
                profile?.EmployeeCountBracket,
                !string.IsNullOrWhiteSpace(clientOrg.Gstin),
                profile?.IsCompositionScheme ?? false,
                profile?.HasPfRegistration ?? false,
                profile?.HasEsiRegistration ?? false,
                profile?.HasTdsApplicability ?? false,
                profile?.HasProfessionalTax ?? false,
                state,
                fy.Id,
                fy.Code,
                DateTime.UtcNow,
                evaluationResults.Count,
                evaluationResults.Count(r => r.IsApplicable),
                evaluationResults.Count(r => !r.IsApplicable),
                evaluationResults
            );
        }

        /// <summary>
        /// Maps one criterion onto a value from the organization, its profile or the resolved
        /// state, compares it with the target, and returns the field, operator, target, actual
        /// value, outcome and a readable explanation. Field names match case-insensitively against
        /// several aliases each; an unrecognized field is always unmet, so any rule containing it
        /// fails.
        /// </summary>
        private CriteriaEvaluationDetailDto EvaluateCriterion(RuleCriteria crit, Organization org, ClientProfile? profile, string? state)
        {
            string field = crit.FieldName.Trim();
            string op = crit.Operator.Trim().ToUpperInvariant();
            string target = crit.TargetValue.Trim();

            string? actualValueStr = null;
            bool isMet = false;
            string explanation;

            switch (field.ToLowerInvariant())
            {
                case "annualturnoverinr":
                case "annualturnover":
                case "turnover":
                    // A missing profile counts as zero turnover, so a 'GT 0' criterion fails for
                    // such clients. A target of '50000000' with 'GTE' is met by an actual turnover
                    // of 60000000; a target that does not parse leaves the criterion unmet with an
                    // explanation saying so.
                    decimal actualTurnover = profile?.AnnualTurnoverInr ?? 0m;
                    actualValueStr = actualTurnover.ToString("F2");
                    if (decimal.TryParse(target, out decimal targetTurnover))
                    {
                        isMet = CompareDecimal(actualTurnover, op, targetTurnover);
                        explanation = isMet 
                            ? $"Actual turnover ₹{actualTurnover:N0} satisfies '{op} {targetTurnover:N0}'" 
                            : $"Actual turnover ₹{actualTurnover:N0} does not satisfy '{op} {targetTurnover:N0}'";
                    }
                    else
                    {
                        explanation = $"Target value '{target}' is not a valid number.";
                    }
                    break;

                case "hasgstregistration":
                case "gstregistered":
                case "hasgst":
                    bool orgHasGst = !string.IsNullOrWhiteSpace(org.Gstin);
                    actualValueStr = orgHasGst.ToString();
                    // Targets accept whatever bool.TryParse understands, such as 'true' or
                    // 'False', plus '1' and 'yes' in any case; any other text, such as 'Y' or '0',
                    // means false.
                    bool targetGst = bool.TryParse(target, out bool parsedGst) ? parsedGst : target == "1" || target.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    isMet = orgHasGst == targetGst;
                    explanation = isMet 
                        ? $"GST registration status ({orgHasGst}) matches expected ({targetGst})" 
                        : $"GST registration status ({orgHasGst}) does not match expected ({targetGst})";
                    break;

                // This and the following flag cases repeat the GST pattern but read their flag
                // from the profile, taking false when no profile exists.
                case "iscompositionscheme":
                case "composition":
                    bool isComp = profile?.IsCompositionScheme ?? false;
                    actualValueStr = isComp.ToString();
                    bool targetComp = bool.TryParse(target, out bool parsedComp) ? parsedComp : target == "1" || target.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    isMet = isComp == targetComp;
                    explanation = isMet 
                        ? $"Composition scheme status ({isComp}) matches expected ({targetComp})" 
                        : $"Composition scheme status ({isComp}) does not match expected ({targetComp})";
                    break;

                case "haspfregistration":
                case "pfregistered":
                case "haspf":
                    bool hasPf = profile?.HasPfRegistration ?? false;
                    actualValueStr = hasPf.ToString();
                    bool targetPf = bool.TryParse(target, out bool parsedPf) ? parsedPf : target == "1" || target.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    isMet = hasPf == targetPf;
                    explanation = isMet 
                        ? $"PF registration status ({hasPf}) matches expected ({targetPf})" 
                        : $"PF registration status ({hasPf}) does not match expected ({targetPf})";
                    break;

                case "hasesiregistration":
                case "esiregistered":
                case "hasesi":
                    bool hasEsi = profile?.HasEsiRegistration ?? false;
                    actualValueStr = hasEsi.ToString();
                    bool targetEsi = bool.TryParse(target, out bool parsedEsi) ? parsedEsi : target == "1" || target.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    isMet = hasEsi == targetEsi;
                    explanation = isMet 
                        ? $"ESI registration status ({hasEsi}) matches expected ({targetEsi})" 
                        : $"ESI registration status ({hasEsi}) does not match expected ({targetEsi})";
                    break;

                case "tdsapplicable":
                case "hastds":
                case "hastdsapplicability":
                    bool hasTds = profile?.HasTdsApplicability ?? false;
                    actualValueStr = hasTds.ToString();
                    bool targetTds = bool.TryParse(target, out bool parsedTds) ? parsedTds : target == "1" || target.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    isMet = hasTds == targetTds;
                    explanation = isMet 
                        ? $"TDS applicability ({hasTds}) matches expected ({targetTds})" 
                        : $"TDS applicability ({hasTds}) does not match expected ({targetTds})";
                    break;

                case "hasprofessionaltax":
                case "ptregistered":
                case "haspt":
                    bool hasPt = profile?.HasProfessionalTax ?? false;
                    actualValueStr = hasPt.ToString();
                    bool targetPt = bool.TryParse(target, out bool parsedPt) ? parsedPt : target == "1" || target.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    isMet = hasPt == targetPt;
                    explanation = isMet 
                        ? $"Professional Tax status ({hasPt}) matches expected ({targetPt})" 
                        : $"Professional Tax status ({hasPt}) does not match expected ({targetPt})";
                    break;

                // State is compared as text through CompareString, so IN 'KA, MH' matches an
                // actual 'ka' after trimming and case folding; a missing state is compared as
                // 'N/A'.
                case "jurisdictionstate":
                case "state":
                    actualValueStr = state ?? "N/A";
                    isMet = CompareString(actualValueStr, op, target);
                    explanation = isMet 
                        ? $"Jurisdiction State '{actualValueStr}' matches '{op} {target}'" 
                        : $"Jurisdiction State '{actualValueStr}' does not match '{op} {target}'";
                    break;

                // The organization's type code is compared as text with the same operators as
                // state.
                case "orgtypecode":
                case "organizationtype":
                case "entitytype":
                    actualValueStr = org.OrgTypeCode;
                    isMet = CompareString(actualValueStr, op, target);
                    explanation = isMet 
                        ? $"Organization Type '{actualValueStr}' matches '{op} {target}'" 
                        : $"Organization Type '{actualValueStr}' does not match '{op} {target}'";
                    break;

                // The employee bracket is compared as text, not as a number, so GT and the other
                // ordering operators return false from CompareString; a missing profile or bracket
                // reads as '0'.
                case "employeecount":
                case "employeecountbracket":
                    actualValueStr = profile?.EmployeeCountBracket ?? "0";
                    isMet = CompareString(actualValueStr, op, target);
                    explanation = isMet 
                        ? $"Employee count '{actualValueStr}' matches '{op} {target}'" 
                        : $"Employee count '{actualValueStr}' does not match '{op} {target}'";
                    break;

                default:
                    actualValueStr = "UNKNOWN_FIELD";
                    isMet = false;
                    explanation = $"Unrecognized criterion field: {field}";
                    break;
            }

            return new CriteriaEvaluationDetailDto(field, op, target, actualValueStr, isMet, explanation);
        }

        /// <summary>
        /// Supports equality, inequality and four ordering operators, each under a word, an
        /// abbreviation and a symbol form. Any other operator returns false instead of throwing, so
        /// the criterion is simply reported as unmet.
        /// </summary>
        private static bool CompareDecimal(decimal actual, string op, decimal target)
        {
            return op switch
            {
                "EQUALS" or "EQ" or "==" => actual == target,
                "NOT_EQUALS" or "NEQ" or "!=" => actual != target,
                "GREATER_THAN" or "GT" or ">" => actual > target,
                "LESS_THAN" or "LT" or "<" => actual < target,
                "GREATER_OR_EQUAL" or "GTE" or ">=" => actual >= target,
                "LESS_OR_EQUAL" or "LTE" or "<=" => actual <= target,
                _ => false
            };
        }

        /// <summary>
        /// Compares trimmed values ignoring case. IN and NOT_IN split the target on commas and drop
        /// empty entries, so 'KA,,MH ' is the list KA, MH; with an empty list IN is false and
        /// NOT_IN is true. CONTAINS tests whether the actual value contains the target, and
        /// ordering operators yield false.
        /// </summary>
        private static bool CompareString(string actual, string op, string target)
        {
            string actTrim = actual.Trim();
            string tgtTrim = target.Trim();

            return op switch
            {
                "EQUALS" or "EQ" or "==" => string.Equals(actTrim, tgtTrim, StringComparison.OrdinalIgnoreCase),
                "NOT_EQUALS" or "NEQ" or "!=" => !string.Equals(actTrim, tgtTrim, StringComparison.OrdinalIgnoreCase),
                "IN" => tgtTrim.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                 .Any(val => string.Equals(val, actTrim, StringComparison.OrdinalIgnoreCase)),
                "NOT_IN" => !tgtTrim.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                  .Any(val => string.Equals(val, actTrim, StringComparison.OrdinalIgnoreCase)),
                "CONTAINS" => actTrim.Contains(tgtTrim, StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }

        /// <summary>
        /// Creates one pending job per selected definition for the financial year's earliest
        /// compliance period, copying the chosen template's steps into ComplianceStep rows with one
        /// ComplianceTask each. Definitions that are unknown, lack a template or already have a job
        /// for that client and period are passed over. All rows are written by one SaveChangesAsync
        /// at the end.
        /// </summary>
        public async Task<BatchGenerateComplianceJobsResultDto> BatchGenerateJobsAsync(BatchGenerateComplianceJobsRequestDto request)
        {
            var messages = new List<string>();
            int jobsCreated = 0;
            int jobsSkipped = 0;

            var fy = await _context.FinancialYears
                .Include(f => f.CompliancePeriods)
                .FirstOrDefaultAsync(f => f.Id == request.FinancialYearId)
                ?? throw new InvalidOperationException("Financial Year not found.");

            // A year without periods throws before any job is built, since every job needs a
            // period to date from.
            if (!fy.CompliancePeriods.Any())
            {
                throw new InvalidOperationException("Selected Financial Year has no compliance periods defined.");
            }

            // Only the period with the earliest start date is used, even when the year has several
            // periods.
            var defaultPeriod = fy.CompliancePeriods.OrderBy(p => p.StartDate).First();

            // Guid.Empty (a platform admin) hands the jobs to the CA firm that manages the client.
            var controllingOrgId = request.ControllingOrganizationId != Guid.Empty ? request.ControllingOrganizationId
                : await _context.OrganizationRelationships
                    .Where(r => r.ToOrganizationId == request.ClientOrganizationId && r.RelationshipType == "CA_MANAGES_CLIENT" && r.Status == "ACTIVE")
                    .Select(r => r.FromOrganizationId).FirstOrDefaultAsync();

            // When no active relationship exists, the lookup above yields Guid.Empty from
            // FirstOrDefaultAsync, and that value becomes every job's controlling organization.
            foreach (var defId in request.SelectedDefinitionIds)
            {
                var def = await _context.ComplianceDefinitions
                    .Include(d => d.Templates)
                        .ThenInclude(t => t.TemplateSteps)
                            .ThenInclude(s => s.EvidenceRequirements)
                    .Include(d => d.Schedules)
                    .FirstOrDefaultAsync(d => d.Id == defId);

                // An unknown definition id is skipped with no message and is not counted in
                // jobsSkipped.
                if (def == null) continue;

                // The flagged current version is preferred; if none is flagged, the highest
                // version number is used.
                var template = def.Templates.FirstOrDefault(t => t.IsCurrentVersion) ?? def.Templates.OrderByDescending(t => t.VersionNumber).FirstOrDefault();
                if (template == null)
                {
                    messages.Add($"Skipped '{def.Code}': No workflow template exists.");
                    continue;
                }

                // A job already stored for the same client, definition and period counts as
                // skipped, so rerunning the batch adds only the jobs that are still missing.
                bool alreadyExists = await _context.ComplianceJobs.AnyAsync(j => 
                    j.OwningOrganizationId == request.ClientOrganizationId &&
                    j.ComplianceDefinitionId == def.Id &&
                    j.PeriodId == defaultPeriod.Id);

                if (alreadyExists)
                {
                    jobsSkipped++;
                    messages.Add($"Job for '{def.Code}' ({defaultPeriod.PeriodCode}) already exists. Skipped.");
                    continue;
                }

                // With no active schedule the offset defaults to 20 days, the same default
                // EvaluateApplicabilityAsync reports.
                var schedule = def.Schedules.FirstOrDefault(s => s.IsActive);
                int dueDayOffset = schedule?.DueDayOffset ?? 20;

                // The due date is the period end plus the offset, then moved forward off a
                // weekend. A period ending on a Monday plus 20 days lands on a Sunday, which is
                // moved to the following Monday.
                DateTime calculatedDueDate = defaultPeriod.EndDate.AddDays(dueDayOffset);
                calculatedDueDate = AdjustDueDateForHolidays(calculatedDueDate);

                // The job records the owning client, the controlling organization and the template
                // version it was built from, so later template versions do not change its link.
                var job = new ComplianceJob
                {
                    Id = Guid.NewGuid(),
                    OwningOrganizationId = request.ClientOrganizationId,
                    ControllingOrganizationId = controllingOrgId,
                    ComplianceDefinitionId = def.Id,
                    TemplateVersionId = template.Id,
                    FinancialYearId = fy.Id,
                    PeriodId = defaultPeriod.Id,
                    Status = "PENDING",
                    DueDate = calculatedDueDate,
                    CreatedAt = DateTime.UtcNow
                };
                await _context.ComplianceJobs.AddAsync(job);

                // Step order copies the template's StepSequence, which
                // CreateNewTemplateVersionAsync keeps contiguous from 1.
                foreach (var tStep in template.TemplateSteps.OrderBy(s => s.StepSequence))
                {
                    var cStep = new ComplianceStep
                    {
                        Id = Guid.NewGuid(),
                        JobId = job.Id,
                        TemplateStepId = tStep.Id,
                        StepOrder = tStep.StepSequence,
                        Title = tStep.Title,
                        Status = "PENDING",
                        RequiresApproval = tStep.RequiresApproval,
                        RequiredApprovalLevelRank = tStep.RequiredApprovalLevelRank,
                        CreatedAt = DateTime.UtcNow
                    };
                    await _context.ComplianceSteps.AddAsync(cStep);

                    // Each step gets exactly one internal task, due two days before the job's
                    // adjusted due date; that task date is not passed through the weekend
                    // adjustment.
                    var task = new ComplianceTask
                    {
                        Id = Guid.NewGuid(),
                        StepId = cStep.Id,
                        FinancialYearId = fy.Id,
                        TaskOrder = 1,
                        Title = $"Execute: {tStep.Title}",
                        Description = tStep.Description,
                        Status = "PENDING",
                        VisibilityScope = "INTERNAL_ONLY",
                        DueDate = calculatedDueDate.AddDays(-2),
                        CreatedAt = DateTime.UtcNow
                    };
                    await _context.ComplianceTasks.AddAsync(task);
                }

                // The message shows the final due date in day, short month and year form.
                jobsCreated++;
                messages.Add($"Created compliance job for '{def.Code}' ({defaultPeriod.PeriodCode}) due on {calculatedDueDate:dd MMM yyyy}.");
            }

            // When every definition was passed over nothing is saved, but the counts and messages
            // are still returned.
            if (jobsCreated > 0)
            {
                await _context.SaveChangesAsync();
            }

            return new BatchGenerateComplianceJobsResultDto(jobsCreated, jobsSkipped, messages);
        }

        /// <summary>
        /// Lists financial years newest first by start date.
        /// </summary>
        public async Task<List<FinancialYearDto>> GetFinancialYearsAsync()
        {
            return await _context.FinancialYears
                .AsNoTracking()
                .OrderByDescending(f => f.StartDate)
                .Select(f => new FinancialYearDto(f.Id, f.Code, f.DisplayName, f.IsActive))
                .ToListAsync();
        }

        /// <summary>
        /// Lists client organizations, those with type code 'CORPORATE_CLIENT' or 'CLIENT', ordered
        /// by legal name. A non-empty firm id limits the list to clients linked to that firm by an
        /// active CA_MANAGES_CLIENT relationship; null or Guid.Empty returns all of them.
        /// </summary>
        public async Task<List<ClientLookupItemDto>> GetClientsAsync(Guid? caFirmOrgId = null)
        {
            var query = _context.Organizations
                .Where(o => o.OrgTypeCode == "CORPORATE_CLIENT" || o.OrgTypeCode == "CLIENT")
                .AsNoTracking();

            if (caFirmOrgId.HasValue && caFirmOrgId.Value != Guid.Empty)
            {
                // The managed ids are loaded first as a list, and the Contains below becomes a
                // membership test in the client query; a firm with no active relationships gets an
                // empty result.
                var managedClientIds = await _context.OrganizationRelationships
                    .Where(r => r.FromOrganizationId == caFirmOrgId.Value && r.RelationshipType == "CA_MANAGES_CLIENT" && r.Status == "ACTIVE")
                    .Select(r => r.ToOrganizationId)
                    .ToListAsync();

                query = query.Where(o => managedClientIds.Contains(o.Id));
            }

            return await query
                .OrderBy(o => o.LegalName)
                .Select(o => new ClientLookupItemDto(
                    o.Id,
                    o.LegalName,
                    o.TradeName,
                    o.PanNumber ?? "N/A",
                    o.Gstin
                ))
                .ToListAsync();
        }

        /// <summary>
        /// Moves a date forward one day at a time until it is no longer a non-working day for the
        /// mode: SAT_SUN skips Saturday and Sunday, SUN_ONLY only Sunday, FRI_SAT Friday and
        /// Saturday, and any other mode returns the date unchanged. The time of day is kept, and a
        /// Saturday under SAT_SUN ends up on Monday, two days later.
        /// </summary>
        private static DateTime AdjustDueDateForHolidays(DateTime dueDate, string holidaysMode = "SAT_SUN")
        {
            while (true)
            {
                // In SAT_SUN mode a working day falls through the checks below, none of which
                // match that mode, to the final break.
                if (holidaysMode == "SAT_SUN")
                {
                    if (dueDate.DayOfWeek == DayOfWeek.Saturday || dueDate.DayOfWeek == DayOfWeek.Sunday)
                    {
                        dueDate = dueDate.AddDays(1);
                        // Restarting the loop tests the new day again, which is how a Saturday
                        // moves on past Sunday.
                        continue;
                    }
                }

                if (holidaysMode == "SUN_ONLY")
                {
                    if (dueDate.DayOfWeek == DayOfWeek.Sunday)
                    {
                        dueDate = dueDate.AddDays(1);
                    }
                    else
                    {
                        break;
                    }
                }
                else if (holidaysMode == "FRI_SAT")
                {
                    if (dueDate.DayOfWeek == DayOfWeek.Friday || dueDate.DayOfWeek == DayOfWeek.Saturday)
                    {
                        dueDate = dueDate.AddDays(1);
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }
            return dueDate;
        }
    }
}
