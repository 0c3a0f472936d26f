/*
 * Turns database records into labelled plain-text blocks used as context for AI calls. The blocks
 * cover a statutory compliance definition with optional client facts, a task with candidate staff
 * and their open workloads, and a recent chat transcript, and two further methods only format
 * document and report text passed in by the caller. Every query uses AsNoTracking, so nothing
 * loaded here is tracked or saved. Lookups by id return a short message string instead of throwing
 * when the record is missing, so callers always get text back.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using System.Text;

namespace GARRORA.Services.AI;

public class AiContextBuilder : IAiContextBuilder
{
    private readonly GarroraDbContext _context;

    public AiContextBuilder(GarroraDbContext context)
    {
        _context = context;
    }

    public async Task<string> BuildComplianceContextAsync(Guid definitionId, Guid? clientOrgId = null)
    {
        // 1. Load statutory definition with active template and steps
        var def = await _context.ComplianceDefinitions
            .AsNoTracking()
            .Include(d => d.Category)
            .Include(d => d.Rules).ThenInclude(r => r.Criteria)
            .Include(d => d.Templates).ThenInclude(t => t.TemplateSteps)
            .FirstOrDefaultAsync(d => d.Id == definitionId);

        if (def == null)
        {
            // A missing definition yields this text, not an exception, so callers get a string
            // either way.
            return "Compliance definition not found.";
        }

        var sb = new StringBuilder();
        sb.AppendLine($"STATUTORY COMPLIANCE: {def.Code} - {def.Title}");
        sb.AppendLine($"Category: {def.Category.Name} ({def.Category.Code})");
        sb.AppendLine($"Statutory Reference: {def.SectionReference ?? "Not specified"}");
        sb.AppendLine($"Filing Frequency: {def.Frequency}");
        sb.AppendLine($"Jurisdiction: {def.JurisdictionState ?? "All India (Central)"}");
        sb.AppendLine($"Statutory Mandatory: {def.IsStatutory}");

        // Prefers the template flagged as current and falls back to the first loaded template if
        // none is flagged. With no templates at all, the steps section is left out.
        var activeTemplate = def.Templates.FirstOrDefault(t => t.IsCurrentVersion) ?? def.Templates.FirstOrDefault();
        if (activeTemplate != null)
        {
            sb.AppendLine("\nSTANDARD PROCEDURAL STEPS:");
            // Steps print by StepSequence, so steps 1, 2, 3 appear in that order whatever order
            // they were loaded in.
            foreach (var step in activeTemplate.TemplateSteps.OrderBy(x => x.StepSequence))
            {
                sb.AppendLine($"Step {step.StepSequence}: {step.Title} {(step.RequiresApproval ? "[Requires Partner Review]" : "")}");
            }
        }

        // 2. Load Client Organization profile facts if provided
        if (clientOrgId.HasValue)
        {
            // The client block is added only when an id is given and the organization exists; an
            // unknown id is skipped silently.
            var client = await _context.Organizations
                .AsNoTracking()
                .Include(o => o.ClientProfile)
                .FirstOrDefaultAsync(o => o.Id == clientOrgId.Value);

            if (client != null)
            {
                sb.AppendLine("\nEVALUATED CLIENT PROFILE FACTS:");
                sb.AppendLine($"Entity Name: {client.LegalName}");
                sb.AppendLine($"PAN: {client.PanNumber ?? "N/A"}, GSTIN: {client.Gstin ?? "Not registered"}");
                if (client.ClientProfile != null)
                {
                    // N0 adds group separators and drops decimals, so 1234567 prints as ₹1,234,567
                    // under an en-US style culture.
                    sb.AppendLine($"Turnover: ₹{client.ClientProfile.AnnualTurnoverInr:N0}");
                    sb.AppendLine($"Composition Scheme: {client.ClientProfile.IsCompositionScheme}");
                    sb.AppendLine($"PF Registered: {client.ClientProfile.HasPfRegistration}");
                    sb.AppendLine($"ESI Registered: {client.ClientProfile.HasEsiRegistration}");
                }
            }
        }

        return sb.ToString();
    }

    public async Task<string> BuildTaskAssignmentContextAsync(Guid taskId)
    {
        // Load the task, its parent step, job, definition, and client organization
        var task = await _context.ComplianceTasks
            .AsNoTracking()
            .Include(t => t.Step).ThenInclude(s => s.Job).ThenInclude(j => j.OwningOrganization)
            .Include(t => t.Step).ThenInclude(s => s.Job).ThenInclude(j => j.ComplianceDefinition)
            .FirstOrDefaultAsync(t => t.Id == taskId);

        if (task == null)
        {
            return "Task not found.";
        }

        var sb = new StringBuilder();
        sb.AppendLine($"TASK: {task.Title}");
        sb.AppendLine($"Description: {task.Description ?? "No description provided"}");
        sb.AppendLine($"Compliance: {task.Step.Job.ComplianceDefinition.Code} - {task.Step.Job.ComplianceDefinition.Title}");
        sb.AppendLine($"Client: {task.Step.Job.OwningOrganization.LegalName}");
        // Prints day, abbreviated month and four-digit year, or Unscheduled when the task has no
        // due date.
        sb.AppendLine($"Due Date: {task.DueDate?.ToString("dd MMM yyyy") ?? "Unscheduled"}");

        // Load available practice team staff (members of the Controlling / CA Firm Organization)
        var firmId = task.Step.Job.ControllingOrganizationId;
        var staffMembers = await _context.OrganizationMemberships
            .AsNoTracking()
            .Include(m => m.User)
            .Include(m => m.MembershipRoles).ThenInclude(r => r.Role)
            .Where(m => m.OrganizationId == firmId && m.IsActive)
            .ToListAsync();

        sb.AppendLine("\nAVAILABLE PRACTICE STAFF CANDIDATES:");
        foreach (var staff in staffMembers)
        {
            // Only the first role name is shown; a member with no roles is labelled Staff.
            var roleName = staff.MembershipRoles.Select(r => r.Role.RoleName).FirstOrDefault() ?? "Staff";
            // Runs one count query per staff member. It counts every task assigned to that user,
            // across all jobs, whose status is anything other than COMPLETED.
            var taskLoad = await _context.ComplianceTasks.CountAsync(t => t.AssignedUserId == staff.UserId && t.Status != "COMPLETED");
            sb.AppendLine($"- {staff.User.FullName} ({staff.User.Email}) | Role: {roleName} | Current Open Tasks: {taskLoad}");
        }

        return sb.ToString();
    }

    public Task<string> BuildDocumentContextAsync(string fileName, string textExcerpt)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"DOCUMENT FILE: {fileName}");
        sb.AppendLine($"FILE EXTENSION: {Path.GetExtension(fileName)}");
        sb.AppendLine("\nEXTRACTED TEXT EXCERPT (SANITIZED):");
        // Blank or whitespace-only excerpts become a placeholder; otherwise only leading and
        // trailing whitespace is trimmed.
        sb.AppendLine(string.IsNullOrWhiteSpace(textExcerpt) ? "[No digital text extracted]" : textExcerpt.Trim());

        return Task.FromResult(sb.ToString());
    }

    public async Task<string> BuildChatContextAsync(Guid conversationId)
    {
        // Fetches the newest 15 messages by CreatedAt; if a conversation has fewer, all of them
        // are returned.
        var messages = await _context.Messages
            .AsNoTracking()
            .Include(m => m.SenderUser)
            .Where(m => m.ConversationId == conversationId)
            .OrderByDescending(m => m.CreatedAt)
            .Take(15)
            .ToListAsync();

        // Reversing the newest-first list puts the oldest of these messages first, so the
        // transcript reads top to bottom in time order.
        messages.Reverse(); // Chronological order

        var sb = new StringBuilder();
        sb.AppendLine("RECENT CONVERSATION TRANSCRIPT:");
        foreach (var msg in messages)
        {
            // Only hour and minute are printed, so messages from different days are not told
            // apart.
            sb.AppendLine($"[{msg.CreatedAt:HH:mm}] {msg.SenderUser.FullName}: {msg.Content}");
        }

        return sb.ToString();
    }

    public Task<string> BuildReportContextAsync(string reportCode, string reportSummaryData)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"AUTHORIZED REPORT DATASET: {reportCode}");
        sb.AppendLine("DATASET SUMMARY:");
        // Summary data is appended exactly as given, with no trimming and no placeholder for empty
        // input.
        sb.AppendLine(reportSummaryData);

        return Task.FromResult(sb.ToString());
    }
}
