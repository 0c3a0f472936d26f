/*
 * Turns requests from the accounting workflow into prompts for a local inference engine and maps
 * the replies to result records. Each public method builds a system prompt, sometimes filled in
 * with the current organization, user and role from IOrganizationContextService or with context
 * text from IAiContextBuilder. It then calls ILocalAiEngine.ExecuteInferenceAsync. Every inference
 * is followed by LogAuditAsync, which writes a token and timing entry through the shared
 * GarroraDbContext when both a user and an organization are known. The structured features ask the
 * model for JSON, cut the text between the outer braces, parse it, and keep preset defaults for
 * anything missing or unreadable. GetAiAuditLogsAsync pages those audit entries back out, newest
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;

namespace GARRORA.Services.AI;

/// <summary>
/// Holds no state beyond the four injected services, so everything about the caller is read from
/// _orgContext at call time. A single DbContext instance serves the lookups, the audit-log reads
/// and the audit inserts.
/// </summary>
public class LocalAiAssistantService : ILocalAiAssistantService
{
    /// <summary>
    /// Runs every prompt. The response's Success flag, ResponseText, and token and duration counts
    /// drive both the value each method returns and the audit entry it writes.
    /// </summary>
    private readonly ILocalAiEngine _engine;
    /// <summary>
    /// Supplies the user-message text for the contextual endpoints (compliance, task, document,
    /// chat, report). None of the calls made here pass it the cancellation token.
    /// </summary>
    private readonly IAiContextBuilder _contextBuilder;
    /// <summary>
    /// Used for the compliance-definition and user lookups, the audit-log query and the audit
    /// inserts. LogAuditAsync calls SaveChangesAsync on this context, so any other changes pending
    /// in it are saved at that moment too.
    /// </summary>
    private readonly GarroraDbContext _context;
    /// <summary>
    /// CurrentContext may be null, and every read goes through ?. with a literal default. Prompts
    /// therefore still build for a caller with no resolved context, but no audit entry is written
    /// for that caller.
    /// </summary>
    private readonly IOrganizationContextService _orgContext;

    public LocalAiAssistantService(
        ILocalAiEngine engine, 
        IAiContextBuilder contextBuilder, 
        GarroraDbContext context,
        IOrganizationContextService orgContext)
    {
        _engine = engine;
        _contextBuilder = contextBuilder;
        _context = context;
        _orgContext = orgContext;
    }

    public async Task<LocalAiInferenceResponse> AskAssistantAsync(string question, string? contextTag = null, CancellationToken cancellationToken = default)
    {
        // With no current context, the null-conditional chain stops before Roles is touched, so
        // roleName falls back to "Standard User" instead of throwing. The organization name and
        // the financial year in the prompt also take their literal defaults.
        var orgCtx = _orgContext.CurrentContext;
        var orgName = orgCtx?.OrganizationName ?? "GARRORA Platform";
        var roleName = orgCtx?.Roles.FirstOrDefault() ?? "Standard User";

        // The organization, role and financial year go into the system prompt so that answers are
        // framed for the caller. The question itself is sent apart from it, as the user message.
        var systemPrompt = $"You are GARRORA AI, a specialized on-premise statutory compliance and filing assistant for Chartered Accountants and corporate clients in India.\n" +
                          $"User Organization: {orgName}\nUser Role: {roleName}\nCurrent Financial Year: {orgCtx?.FinancialYearCode ?? "FY 2025-26"}\n\n" +
                          "STRICT GUIDELINES:\n" +
                          "1. Provide helpful explanations regarding statutory filing requirements (GST, TDS, Income Tax, ROC/MCA, PF, ESI).\n" +
                          "2. Explicitly note that your guidance is an 'AI Recommendation' and that official portal notices, Acts, and statutory rules remain authoritative.\n" +
                          "3. Keep answers clear, professional, concise and structured with bullet points.";

        var request = new LocalAiInferenceRequest(systemPrompt, question, FeatureTag: "ASSISTANT");
        var response = await _engine.ExecuteInferenceAsync(request, cancellationToken);

        // Unlike DraftLetterAsync, this method has no fallback. A failed or empty response is
        // logged and returned to the caller unchanged.
        await LogAuditAsync("ASSISTANT_QUERY", response.ContextTokens, response.OutputTokens, response.DurationMs);

        return response;
    }

    // 1. Formal Letter & Notice Drafter
    public async Task<LocalAiInferenceResponse> DraftLetterAsync(LetterDraftRequestDto request, CancellationToken cancellationToken = default)
    {
        var orgCtx = _orgContext.CurrentContext;
        var firmName = orgCtx?.OrganizationName ?? "Chartered Accountants Firm";
        var senderName = orgCtx?.FullName ?? "Authorized Partner";
        // The date is taken in UTC, with a two-digit day, the full month name and a four-digit
        // year. The same string goes into the prompt and, on fallback, into the template letter,
        // so both carry one date.
        var today = DateTime.UtcNow.ToString("dd MMMM yyyy");

        // The reference pattern uses the current UTC year and month, while the serial part is left
        // as a placeholder for the model to keep. The fallback template fills that part with its
        // own random suffix instead.
        var systemPrompt = $"You are GARRORA Letter Drafting Assistant, an expert corporate and Chartered Accountant communications specialist in India.\n" +
                          $"Today's Date: {today}\n" +
                          $"Sender Organization: {firmName}\n" +
                          $"Sender Signatory: {senderName}\n\n" +
                          "Draft a complete, formal, professionally formatted letter or notice based on the user's requirements.\n\n" +
                          "STRUCTURE:\n" +
                          $"1. Header: Date, Reference number placeholder (e.g. Ref: GARRORA/{DateTime.UtcNow:yyyyMM}/[XX])\n" +
                          "2. Recipient details & formal Subject line (bold or clear)\n" +
                          "3. Formal Salutation (e.g., Dear Sir/Madam or Dear Mr./Ms. [Client Name])\n" +
                          "4. Clear Context & Opening paragraph\n" +
                          "5. Specific Points / Demands / Checklist in neat bullet points\n" +
                          "6. Expected next steps, deadline placeholder, and closing courtesy\n" +
                          "7. Formal Sign-off with Signatory name and Organization placeholder\n\n" +
                          "STRICT GUIDELINES:\n" +
                          "- Do not hallucinate or cite fake statutory sections or speculative tax rates.\n" +
                          "- Keep the wording crisp, legally sound, polished, and ready to print or email.\n" +
                          "- Output only the letter text directly without any chat preamble.";

        // A null Subject becomes "Official Communication" here. The fallback template applies its
        // own, different default subject when it builds the letter.
        var userMessage = $"LETTER TYPE: {request.LetterType}\n" +
                         $"RECIPIENT: {request.RecipientName}\n" +
                         $"SUBJECT: {request.Subject ?? "Official Communication"}\n" +
                         $"TONE: {request.Tone}\n" +
                         $"KEY POINTS / NOTES:\n{request.KeyPoints}";

        var aiRequest = new LocalAiInferenceRequest(systemPrompt, userMessage, FeatureTag: "LETTER_DRAFT");
        var resp = await _engine.ExecuteInferenceAsync(aiRequest, cancellationToken);

        // The template is used in three cases: the engine reports failure, it returns blank text,
        // or its text contains "model file not found" in any letter case. The last check applies
        // even when Success is true.
        if (!resp.Success || string.IsNullOrWhiteSpace(resp.ResponseText) || resp.ResponseText.Contains("model file not found", StringComparison.OrdinalIgnoreCase))
        {
            // Fallback formal template when model weights are absent or inference missing
            var fallbackLetter = GenerateFallbackFormalLetter(request, firmName, senderName, today);
            // The replacement response is marked successful, so callers receive the template as an
            // ordinary draft. The audit entry below records this local response's counts, not the
            // engine's.
            resp = new LocalAiInferenceResponse(true, fallbackLetter, 120, 380, 15, null);
        }

        await LogAuditAsync("LETTER_DRAFT", resp.ContextTokens, resp.OutputTokens, resp.DurationMs);
        return resp;
    }

    /// <summary>
    /// Builds a ready-to-send letter without the model, from the request fields and the sender
    /// details that DraftLetterAsync resolved. It uses no instance state, so it is static.
    /// </summary>
    private static string GenerateFallbackFormalLetter(LetterDraftRequestDto request, string firmName, string senderName, string today)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Date: {today}");
        // The reference ends in the first four hex digits of a new GUID, upper-cased, so each
        // fallback letter gets its own suffix. For example, the line reads "Ref:
        // GARRORA/<year><month>/COMM-3F9A", with the year as four digits and the month as two.
        sb.AppendLine($"Ref: GARRORA/{DateTime.UtcNow:yyyyMM}/COMM-{Guid.NewGuid().ToString("N").Substring(0, 4).ToUpper()}");
        sb.AppendLine();
        sb.AppendLine($"To,");
        sb.AppendLine($"The Management / Authorized Signatory,");
        sb.AppendLine($"{request.RecipientName}");
        sb.AppendLine();
        sb.AppendLine($"Subject: {request.Subject ?? "Statutory Compliance & Operational Records Request"}");
        sb.AppendLine();
        sb.AppendLine($"Dear Sir/Madam,");
        sb.AppendLine();
        // LetterType is lower-cased so it reads mid-sentence. For example, "GST Reminder" becomes
        // "regarding your gst reminder."
        sb.AppendLine($"With reference to our ongoing professional engagement, we are writing regarding your {request.LetterType.ToLowerInvariant()}.");
        sb.AppendLine();
        sb.AppendLine("Please take immediate note of the following required records and action points:");
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(request.KeyPoints))
        {
            // Splitting on CRLF, CR and LF handles text pasted from any platform.
            // RemoveEmptyEntries drops empty lines but not whitespace-only ones, which the trim
            // and the check below then skip.
            var lines = request.KeyPoints.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var p = line.Trim();
                if (!string.IsNullOrEmpty(p))
                {
                    // A line that already starts with a dash, a bullet or a digit keeps its own
                    // marker, so user numbering isn't doubled. "1. PAN copy" becomes "  1. PAN
                    // copy", while "Bank statements" becomes "  • Bank statements". Reading p[0]
                    // is safe because p is non-empty here.
                    if (p.StartsWith("-") || p.StartsWith("•") || char.IsDigit(p[0]))
                        sb.AppendLine($"  {p}");
                    else
                        sb.AppendLine($"  • {p}");
                }
            }
        }
        else
        {
            // With blank key points the letter still lists two generic requests, so the action
            // section is never empty.
            sb.AppendLine("  • Timely reconciliation of statutory filings, e-way bills, and outward registers.");
            sb.AppendLine("  • Submission of relevant bank statements, challans, and supporting accounting vouchers.");
        }
        sb.AppendLine();
        sb.AppendLine("To ensure statutory compliance deadlines are adhered to and avoid regulatory notices, late fees, or interest, kindly arrange to submit or confirm the above at the earliest.");
        sb.AppendLine();
        sb.AppendLine("Thanking you,");
        sb.AppendLine();
        sb.AppendLine("Yours faithfully,");
        sb.AppendLine($"For {firmName}");
        sb.AppendLine();
        sb.AppendLine($"___________________________");
        sb.AppendLine($"{senderName}");
        sb.AppendLine("Authorized Partner / Compliance Practice");
        return sb.ToString();
    }

    // 3. Grammar, Tone Correction & Proofreading
    public async Task<TextPolishResultDto> PolishAndProofreadAsync(string text, string targetTone = "FORMAL_CA", CancellationToken cancellationToken = default)
    {
        // Matching is exact and case-sensitive. Unknown tones, and the default FORMAL_CA, get the
        // partner-communication description. The raw targetTone string is still placed in the
        // prompt and echoed in the result, so "CASUAL" appears as given next to the formal
        // description.
        var toneDesc = targetTone switch
        {
            "POLITE_CLIENT" => "Courteous, helpful, warm, client-service oriented reminder",
            "FIRM_NOTICE" => "Assertive, deadline-driven, emphasizing statutory compliance without being rude",
            "SIMPLIFIED" => "Plain, accessible English breaking down complex financial/tax jargon",
            _ => "Authoritative, elegant, grammatically flawless Chartered Accountant partner communication"
        };

        // The prompt asks for a PolishedText string and an Improvements array. The parsing below
        // reads exactly these two property names.
        var systemPrompt = $"You are GARRORA Professional Text & Grammar Polish Assistant.\n" +
                          $"Target Tone: {targetTone} ({toneDesc})\n\n" +
                          "Your goal: Correct grammar, punctuation, sentence flow, vocabulary, and awkward phrasing while preserving 100% of the underlying business facts and numbers.\n\n" +
                          "Respond in valid JSON format:\n" +
                          "{\n" +
                          "  \"PolishedText\": \"The improved, polished version of the text\",\n" +
                          "  \"Improvements\": [\n" +
                          "    \"Enhanced formal vocabulary and tone\",\n" +
                          "    \"Fixed grammatical tense consistency\"\n" +
                          "  ]\n" +
                          "}\n" +
                          "Do not output any markdown code blocks (no ```json). Output pure JSON only.";

        var request = new LocalAiInferenceRequest(systemPrompt, text, FeatureTag: "GRAMMAR_POLISH");
        var resp = await _engine.ExecuteInferenceAsync(request, cancellationToken);

        // The audit entry is written before parsing, so it exists whatever happens to the reply
        // afterwards.
        await LogAuditAsync("GRAMMAR_POLISH", resp.ContextTokens, resp.OutputTokens, resp.DurationMs);

        // The result starts from the input text, so a failed inference or an unusable reply
        // returns the original wording rather than an empty string.
        var polished = text;
        var improvements = new List<string>();

        if (resp.Success && !string.IsNullOrWhiteSpace(resp.ResponseText))
        {
            try
            {
                // Keeps only the text from the first opening brace to the last closing brace,
                // which drops code fences or chat text around the JSON. For "Sure: {"a":1} ok",
                // firstBrace is 6 and lastBrace is 12, so Substring(6, 7) yields {"a":1}. With no
                // usable brace pair, the trimmed text is parsed as it is.
                var clean = resp.ResponseText.Trim();
                var firstBrace = clean.IndexOf('{');
                var lastBrace = clean.LastIndexOf('}');
                if (firstBrace >= 0 && lastBrace > firstBrace)
                {
                    clean = clean.Substring(firstBrace, lastBrace - firstBrace + 1);
                }
                var doc = JsonDocument.Parse(clean);
                if (doc.RootElement.TryGetProperty("PolishedText", out var polishProp))
                {
                    // A JSON null for PolishedText keeps the current value instead of replacing it
                    // with null. A non-string value makes GetString throw, which sends control to
                    // the catch.
                    polished = polishProp.GetString() ?? polished;
                }
                if (doc.RootElement.TryGetProperty("Improvements", out var impProp) && impProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in impProp.EnumerateArray())
                    {
                        var val = item.GetString();
                        if (!string.IsNullOrEmpty(val)) improvements.Add(val);
                    }
                }
            }
            catch
            {
                // A reply that isn't JSON at all is taken as the polished text itself. A reply
                // that starts with a brace but failed to parse is discarded and the original text
                // is kept, so raw JSON is not returned as prose.
                if (!resp.ResponseText.TrimStart().StartsWith("{"))
                {
                    polished = resp.ResponseText.Trim();
                }
            }
        }

        // The defaults are added only when the model gave no usable items, so the result always
        // lists at least one improvement.
        if (improvements.Count == 0)
        {
            improvements.Add("Refined tone to professional standard");
            improvements.Add("Enhanced clarity and punctuation flow");
        }

        return new TextPolishResultDto(text, polished, targetTone, improvements);
    }

    // 6. Legal / Tax Notice Triage & Key Details Extraction
    public async Task<NoticeTriageSummaryDto> TriageNoticeAsync(string noticeText, CancellationToken cancellationToken = default)
    {
        var systemPrompt = "You are GARRORA Notice Triage & Action Item Assistant for CA staff.\n" +
                          "Analyze the notice, intimation, bank letter, or authority email provided.\n" +
                          "Strictly extract facts present in the text. Do not invent speculative rules.\n\n" +
                          "Respond in strict JSON format:\n" +
                          "{\n" +
                          "  \"Summary\": \"2-sentence plain English executive summary of what this notice/communication is about\",\n" +
                          "  \"KeyIssues\": [\n" +
                          "    \"Specific discrepancy, claim, or issue mentioned in text\"\n" +
                          "  ],\n" +
                          "  \"ActionItems\": [\n" +
                          "    \"Actionable step required by CA staff or client\"\n" +
                          "  ],\n" +
                          "  \"DeadlineOrCaution\": \"Specific response deadline, penalty warning, or interest mentioned in text (or 'Not explicitly specified' if none found)\"\n" +
                          "}\nDo not wrap in markdown fences. Output pure JSON only.";

        var request = new LocalAiInferenceRequest(systemPrompt, noticeText, FeatureTag: "NOTICE_TRIAGE");
        var resp = await _engine.ExecuteInferenceAsync(request, cancellationToken);

        await LogAuditAsync("NOTICE_TRIAGE", resp.ContextTokens, resp.OutputTokens, resp.DurationMs);

        // Every field starts with a neutral default, so a failed inference still yields a complete
        // summary object.
        var summary = "Notice communication analysis.";
        var issues = new List<string>();
        var actions = new List<string>();
        var caution = "Review notice for statutory due dates.";

        if (resp.Success && !string.IsNullOrWhiteSpace(resp.ResponseText))
        {
            try
            {
                var clean = resp.ResponseText.Trim();
                var firstBrace = clean.IndexOf('{');
                var lastBrace = clean.LastIndexOf('}');
                if (firstBrace >= 0 && lastBrace > firstBrace)
                {
                    clean = clean.Substring(firstBrace, lastBrace - firstBrace + 1);
                }
                var doc = JsonDocument.Parse(clean);
                // Summary and caution are read before the arrays. If reading an array item throws,
                // those two values and any items already added are kept.
                if (doc.RootElement.TryGetProperty("Summary", out var s)) summary = s.GetString() ?? summary;
                if (doc.RootElement.TryGetProperty("DeadlineOrCaution", out var d)) caution = d.GetString() ?? caution;
                if (doc.RootElement.TryGetProperty("KeyIssues", out var k) && k.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in k.EnumerateArray())
                    {
                        var val = item.GetString();
                        if (!string.IsNullOrEmpty(val)) issues.Add(val);
                    }
                }
                if (doc.RootElement.TryGetProperty("ActionItems", out var a) && a.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in a.EnumerateArray())
                    {
                        var val = item.GetString();
                        if (!string.IsNullOrEmpty(val)) actions.Add(val);
                    }
                }
            }
            catch
            {
                // On any parse failure the whole trimmed reply becomes the summary, replacing a
                // Summary already parsed. Issues, actions and caution collected before the failure
                // stay as they are.
                summary = resp.ResponseText.Trim();
            }
        }

        // Each list is padded on its own, so an empty issues list gets its default even when
        // action items were parsed, and the reverse.
        if (issues.Count == 0) issues.Add("Statutory intimation requires procedural review");
        if (actions.Count == 0) actions.Add("Verify with books of accounts and file reply before statutory cutoff");

        return new NoticeTriageSummaryDto(summary, issues, actions, caution);
    }

    // 7. AI Data Formatter (Extracting tables from raw text)
    public async Task<DataFormatResultDto> FormatUnstructuredDataAsync(string rawText, string targetFormat = "CSV", CancellationToken cancellationToken = default)
    {
        // Matching is exact and case-sensitive, so "json" or "XLSX" fall to the CSV instructions.
        // The targetFormat string is still reported back as given.
        var outputInstructions = targetFormat switch
        {
            "JSON" => "Output valid JSON array of objects with standardized keys (PartyName, Gstin, Pan, InvoiceNo, InvoiceDate, TaxableAmount, Cgst, Sgst, Igst, TotalAmount).",
            "MARKDOWN_TABLE" => "Output a clean Markdown table with headers.",
            _ => "Output clean CSV lines with header row (e.g. PartyName,GSTIN,InvoiceNo,Date,TaxableValue,Tax,Total). Quote values with commas properly."
        };

        var systemPrompt = "You are GARRORA Data Extraction & Table Formatter.\n" +
                          "Parse raw, messy unstructured text, invoice listings, bank statements, or ledger lines.\n" +
                          outputInstructions + "\n" +
                          "STRICT RULE: Output ONLY the requested data format. Do not add intro greetings, explanations, or conclusions.";

        var request = new LocalAiInferenceRequest(systemPrompt, rawText, FeatureTag: "DATA_FORMAT");
        var resp = await _engine.ExecuteInferenceAsync(request, cancellationToken);

        await LogAuditAsync("DATA_FORMAT", resp.ContextTokens, resp.OutputTokens, resp.DurationMs);

        // The reply is passed through without parsing, even when inference failed; the result then
        // carries whatever text the engine returned. The title is always the same fixed label.
        return new DataFormatResultDto(resp.ResponseText, targetFormat, "Extracted Tabular Data");
    }

    // 9. WhatsApp & Email Snippet Drafter for Clients
    public async Task<LocalAiInferenceResponse> GenerateClientCommunicationSnippetAsync(string templateType, string clientName, string details, CancellationToken cancellationToken = default)
    {
        var orgCtx = _orgContext.CurrentContext;
        var firmName = orgCtx?.OrganizationName ?? "GARRORA Platform";

        // Each known template type picks a fixed instruction, and any other value gets a generic
        // follow-up instruction built around the given notes.
        var intent = templateType switch
        {
            "GST_REMINDER" => "Draft a brief, polite WhatsApp/Email reminder asking the client to share purchase registers and sale invoices for monthly GST filing before the 10th/15th deadline.",
            "ADVANCE_TAX" => "Draft an advance tax installment notification reminder stating the upcoming statutory installment cutoff and requesting estimated profit numbers.",
            "TDS_CHALLAN" => "Draft a message confirming TDS deduction review and requesting payment before 7th of the month to prevent statutory late interest.",
            "FEE_FOLLOWUP" => "Draft a courteous professional fee invoice reminder with bank transfer details requested.",
            _ => "Draft a clear, professional client follow-up message covering the provided notes."
        };

        // The system prompt holds only the firm, the required output formats and the client name,
        // so it is the same for every templateType. The template's instruction travels in the user
        // message with the client name and the details.
        var systemPrompt = $"You are GARRORA Client Communication Drafter.\n" +
                          $"Firm: {firmName}\n" +
                          $"Format: Provide BOTH a short WhatsApp message format AND a formal Email version.\n" +
                          $"Client: {clientName}";

        var userInput = $"INSTRUCTION: {intent}\n" +
                       $"CLIENT NAME: {clientName}\n" +
                       $"SPECIFIC DETAILS / NUMBERS:\n{details}";

        var request = new LocalAiInferenceRequest(systemPrompt, userInput, FeatureTag: "COMMUNICATION_SNIPPET");
        var resp = await _engine.ExecuteInferenceAsync(request, cancellationToken);

        await LogAuditAsync("COMMUNICATION_SNIPPET", resp.ContextTokens, resp.OutputTokens, resp.DurationMs);
        // As in AskAssistantAsync, there is no fallback. A failed response is logged and returned
        // as it is.
        return resp;
    }

    // --- Contextual AI Endpoints (Compliance, Tasks, Documents, Chats, Reports) ---

    public async Task<ComplianceAdviceResultDto> GetComplianceAdviceAsync(Guid definitionId, Guid? clientOrgId = null, CancellationToken cancellationToken = default)
    {
        // The context text for this definition and optional client comes from the builder. No
        // token is passed to it, so cancellation reaches only the engine call.
        var context = await _contextBuilder.BuildComplianceContextAsync(definitionId, clientOrgId);

        var systemPrompt = "You are GARRORA Statutory Advisor. Summarize this statutory compliance for the filing team.\n" +
                          "Provide your answer in strict JSON format with keys:\n" +
                          "{\n" +
                          "  \"AdvisorySummary\": \"brief overview of compliance intent\",\n" +
                          "  \"StatutoryExplanation\": \"legal explanation and relevant section applicability\",\n" +
                          "  \"PracticalFilingChecklist\": \"3-5 step practical filing steps\"\n" +
                          "}\nDo not output any markdown formatting around the JSON.";

        var request = new LocalAiInferenceRequest(systemPrompt, context, FeatureTag: "COMPLIANCE");
        var response = await _engine.ExecuteInferenceAsync(request, cancellationToken);

        await LogAuditAsync("COMPLIANCE_ADVISORY", response.ContextTokens, response.OutputTokens, response.DurationMs);

        // The definition is looked up after inference only to label the result. An unknown id
        // gives the code COMPLIANCE and the title Statutory Return, while the advice still comes
        // from the model or the defaults.
        var defn = await _context.ComplianceDefinitions.FindAsync(new object[] { definitionId });

        var summary = "Standard statutory return under applicable Act.";
        var explanation = "Statutory requirement applicable to eligible registered entities.";
        var checklist = "1. Reconcile inward/outward books\n2. Compute tax liability\n3. Upload return draft\n4. Obtain sign-off and file.";

        try
        {
            // The success check sits inside the try. If a later read throws, the fields parsed
            // before it are kept; they are read in the order summary, explanation, checklist.
            if (response.Success && !string.IsNullOrWhiteSpace(response.ResponseText))
            {
                var clean = response.ResponseText.Trim();
                var firstBrace = clean.IndexOf('{');
                var lastBrace = clean.LastIndexOf('}');
                if (firstBrace >= 0 && lastBrace > firstBrace)
                {
                    clean = clean.Substring(firstBrace, lastBrace - firstBrace + 1);
                }
                var doc = JsonDocument.Parse(clean);
                if (doc.RootElement.TryGetProperty("AdvisorySummary", out var s)) summary = s.GetString() ?? summary;
                if (doc.RootElement.TryGetProperty("StatutoryExplanation", out var es)) explanation = es.GetString() ?? explanation;
                if (doc.RootElement.TryGetProperty("PracticalFilingChecklist", out var c)) checklist = c.GetString() ?? checklist;
            }
        }
        catch { }

        // The closing disclaimer is fixed text, added whether the advice came from the model or
        // from the defaults.
        return new ComplianceAdviceResultDto(
            defn?.Code ?? "COMPLIANCE",
            defn?.Title ?? "Statutory Return",
            summary,
            explanation,
            checklist,
            "AI Advisory Notice: Official Act provisions and deterministic GARRORA rules are authoritative."
        );
    }

    public async Task<TaskAssignmentRecommendationDto> GetTaskAssignmentRecommendationAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        var context = await _contextBuilder.BuildTaskAssignmentContextAsync(taskId);

        var systemPrompt = "You are GARRORA Task Routing Advisor. Given the task requirements and staff workloads, recommend the most suitable staff assignee.\n" +
                          "Respond in strict JSON with keys:\n" +
                          "{\n" +
                          "  \"RecommendedStaffName\": \"Exact Full Name from the candidates list\",\n" +
                          "  \"MatchReason\": \"Reason for recommendation (skills, role match, lower workload)\",\n" +
                          "  \"PrioritySuggestion\": \"HIGH, MEDIUM, or LOW\",\n" +
                          "  \"ConfidenceScorePercent\": 85\n" +
                          "}\nDo not output markdown code blocks.";

        var request = new LocalAiInferenceRequest(systemPrompt, context, FeatureTag: "TASK_ROUTING");
        var response = await _engine.ExecuteInferenceAsync(request, cancellationToken);

        await LogAuditAsync("TASK_RECOMMENDATION", response.ContextTokens, response.OutputTokens, response.DurationMs);

        // These defaults stand whenever inference fails or the reply can't be parsed, so a
        // recommendation is always returned.
        string staffName = "Unassigned";
        string reason = "Recommended based on current open workload.";
        string priority = "MEDIUM";
        int confidence = 80;

        try
        {
            if (response.Success && !string.IsNullOrWhiteSpace(response.ResponseText))
            {
                var clean = response.ResponseText.Trim();
                var firstBrace = clean.IndexOf('{');
                var lastBrace = clean.LastIndexOf('}');
                if (firstBrace >= 0 && lastBrace > firstBrace)
                {
                    clean = clean.Substring(firstBrace, lastBrace - firstBrace + 1);
                }
                var doc = JsonDocument.Parse(clean);
                if (doc.RootElement.TryGetProperty("RecommendedStaffName", out var s)) staffName = s.GetString() ?? staffName;
                if (doc.RootElement.TryGetProperty("MatchReason", out var r)) reason = r.GetString() ?? reason;
                if (doc.RootElement.TryGetProperty("PrioritySuggestion", out var p)) priority = p.GetString() ?? priority;
                // GetInt32 throws for a fractional or string score such as 85.5 or "85". Because
                // the score is read last, the name, reason and priority already parsed are kept
                // and confidence stays at 80.
                if (doc.RootElement.TryGetProperty("ConfidenceScorePercent", out var c)) confidence = c.GetInt32();
            }
        }
        catch { }

        // Both sides are lower-cased, so a name in different letter case still matches a user's
        // FullName. With the default "Unassigned" or any unknown name, the returned user Id is
        // null, but the name text is still returned as given.
        var matchedUser = await _context.Users.FirstOrDefaultAsync(u => u.FullName.ToLower() == staffName.ToLower());

        return new TaskAssignmentRecommendationDto(
            taskId,
            matchedUser?.Id,
            staffName,
            reason,
            priority,
            confidence
        );
    }

    public async Task<DocumentAnalysisResultDto> AnalyzeDocumentAsync(string fileName, string textExcerpt, CancellationToken cancellationToken = default)
    {
        var context = await _contextBuilder.BuildDocumentContextAsync(fileName, textExcerpt);

        var systemPrompt = "You are GARRORA Document Classifier and Extractor.\n" +
                          "Analyze the document text excerpt and output JSON with keys:\n" +
                          "{\n" +
                          "  \"SuggestedClassification\": \"STANDARD, CONFIDENTIAL_FINANCIAL, or RESTRICTED_LEGAL\",\n" +
                          "  \"DetectedDocumentType\": \"e.g. GST Return Challan, Bank Statement, Purchase Register, Board Resolution\",\n" +
                          "  \"Summary\": \"A 2-sentence summary of the document contents\",\n" +
                          "  \"SuggestedComplianceRelevance\": \"e.g. GSTR-3B ITC Reconciliation, TDS Challan 281 Payment\",\n" +
                          "  \"KeyFields\": [\n" +
                          "    { \"Key\": \"e.g. Total Tax / Amount\", \"Value\": \"₹...\", \"Confidence\": 0.95 },\n" +
                          "    { \"Key\": \"e.g. Period / Date\", \"Value\": \"...\", \"Confidence\": 0.90 }\n" +
                          "  ]\n" +
                          "}";

        var request = new LocalAiInferenceRequest(systemPrompt, context, FeatureTag: "DOCUMENT");
        var response = await _engine.ExecuteInferenceAsync(request, cancellationToken);

        await LogAuditAsync("DOCUMENT_ANALYSIS", response.ContextTokens, response.OutputTokens, response.DurationMs);

        // The defaults cover every scalar field, and the key-field list starts empty, so a failed
        // analysis returns a STANDARD classification with no extracted fields.
        var classification = "STANDARD";
        var docType = "General Document";
        var summary = "Uploaded document artifact.";
        var compliance = "General Statutory Evidence";
        var fields = new List<ExtractedMetadataPairDto>();

        try
        {
            if (response.Success && !string.IsNullOrWhiteSpace(response.ResponseText))
            {
                var clean = response.ResponseText.Trim();
                var firstBrace = clean.IndexOf('{');
                var lastBrace = clean.LastIndexOf('}');
                if (firstBrace >= 0 && lastBrace > firstBrace)
                {
                    clean = clean.Substring(firstBrace, lastBrace - firstBrace + 1);
                }
                var doc = JsonDocument.Parse(clean);
                if (doc.RootElement.TryGetProperty("SuggestedClassification", out var cl)) classification = cl.GetString() ?? classification;
                if (doc.RootElement.TryGetProperty("DetectedDocumentType", out var dt)) docType = dt.GetString() ?? docType;
                if (doc.RootElement.TryGetProperty("Summary", out var s)) summary = s.GetString() ?? summary;
                if (doc.RootElement.TryGetProperty("SuggestedComplianceRelevance", out var rel)) compliance = rel.GetString() ?? compliance;

                if (doc.RootElement.TryGetProperty("KeyFields", out var keys) && keys.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in keys.EnumerateArray())
                    {
                        // GetProperty throws when an entry has no Key or no Value. The catch then
                        // ends the loop, keeping the fields added before that entry and the scalar
                        // values already read.
                        var k = item.GetProperty("Key").GetString() ?? "";
                        var v = item.GetProperty("Value").GetString() ?? "";
                        // A missing Confidence defaults to 0.90, and a present one is narrowed
                        // from double to float; for example, 0.95 becomes 0.95f.
                        var c = item.TryGetProperty("Confidence", out var cProp) ? (float)cProp.GetDouble() : 0.90f;
                        fields.Add(new ExtractedMetadataPairDto(k, v, c));
                    }
                }
            }
        }
        catch { }

        return new DocumentAnalysisResultDto(fileName, classification, docType, summary, fields, compliance);
    }

    public async Task<ChatDraftAdviceDto> GetChatDraftAdviceAsync(Guid conversationId, CancellationToken cancellationToken = default)
    {
        var context = await _contextBuilder.BuildChatContextAsync(conversationId);

        var systemPrompt = "You are GARRORA Client Communication Assistant.\n" +
                          "Review the recent conversation transcript and generate JSON with keys:\n" +
                          "{\n" +
                          "  \"SummaryOfConversation\": \"Brief summary of client and staff discussion\",\n" +
                          "  \"SuggestedReply\": \"Professional, polite draft response addressing pending queries\",\n" +
                          "  \"ExtractedActionItems\": [\"Item 1\", \"Item 2\"]\n" +
                          "}";

        var request = new LocalAiInferenceRequest(systemPrompt, context, FeatureTag: "CHAT");
        var response = await _engine.ExecuteInferenceAsync(request, cancellationToken);

        await LogAuditAsync("CHAT_DRAFT", response.ContextTokens, response.OutputTokens, response.DurationMs);

        // The defaults describe a typical document-review exchange and are returned unchanged when
        // no usable reply arrives.
        var summary = "Conversation discussion.";
        var reply = "Thank you for the update. We have verified the documents and will proceed with the filing draft.";
        var actions = new List<string> { "Review uploaded invoices", "Confirm challan liability" };

        try
        {
            if (response.Success && !string.IsNullOrWhiteSpace(response.ResponseText))
            {
                var clean = response.ResponseText.Trim();
                var firstBrace = clean.IndexOf('{');
                var lastBrace = clean.LastIndexOf('}');
                if (firstBrace >= 0 && lastBrace > firstBrace)
                {
                    clean = clean.Substring(firstBrace, lastBrace - firstBrace + 1);
                }
                var doc = JsonDocument.Parse(clean);
                if (doc.RootElement.TryGetProperty("SummaryOfConversation", out var s)) summary = s.GetString() ?? summary;
                if (doc.RootElement.TryGetProperty("SuggestedReply", out var r)) reply = r.GetString() ?? reply;
                if (doc.RootElement.TryGetProperty("ExtractedActionItems", out var items) && items.ValueKind == JsonValueKind.Array)
                {
                    // The default actions are cleared only when the reply has an
                    // ExtractedActionItems array. An empty array therefore gives no action items,
                    // and JSON null entries become empty strings. A non-string item throws and
                    // leaves the list partly filled.
                    actions.Clear();
                    foreach (var item in items.EnumerateArray())
                    {
                        actions.Add(item.GetString() ?? "");
                    }
                }
            }
        }
        catch { }

        return new ChatDraftAdviceDto(summary, reply, actions);
    }

    public async Task<ReportInsightsAdviceDto> GetReportInsightsAsync(string reportCode, string reportSummaryData, CancellationToken cancellationToken = default)
    {
        var context = await _contextBuilder.BuildReportContextAsync(reportCode, reportSummaryData);

        var systemPrompt = "You are GARRORA Practice Analytics Advisor.\n" +
                          "Analyze the authorized reporting metrics provided and produce JSON with keys:\n" +
                          "{\n" +
                          "  \"ExecutiveSummary\": \"High-level 2-sentence summary of overall health\",\n" +
                          "  \"KeyObservations\": [\"Observation 1\", \"Observation 2\"],\n" +
                          "  \"RecommendedActions\": [\"Action 1\", \"Action 2\"]\n" +
                          "}";

        var request = new LocalAiInferenceRequest(systemPrompt, context, FeatureTag: "REPORT_INSIGHTS");
        var response = await _engine.ExecuteInferenceAsync(request, cancellationToken);

        await LogAuditAsync("REPORT_INSIGHTS", response.ContextTokens, response.OutputTokens, response.DurationMs);

        // These defaults describe a healthy practice whatever data was passed in, and any of them
        // is replaced only by a matching part of a parsed reply.
        var summary = "Compliance health is within acceptable parameters for the active financial year.";
        var observations = new List<string> { "90%+ filings on track", "Minimal overdue escalations observed" };
        var actions = new List<string> { "Follow up on upcoming cutoffs", "Verify partner sign-offs" };

        try
        {
            if (response.Success && !string.IsNullOrWhiteSpace(response.ResponseText))
            {
                var clean = response.ResponseText.Trim();
                var firstBrace = clean.IndexOf('{');
                var lastBrace = clean.LastIndexOf('}');
                if (firstBrace >= 0 && lastBrace > firstBrace)
                {
                    clean = clean.Substring(firstBrace, lastBrace - firstBrace + 1);
                }
                var doc = JsonDocument.Parse(clean);
                if (doc.RootElement.TryGetProperty("ExecutiveSummary", out var s)) summary = s.GetString() ?? summary;
                if (doc.RootElement.TryGetProperty("KeyObservations", out var obs) && obs.ValueKind == JsonValueKind.Array)
                {
                    // As in the chat method, each default list is cleared only when the reply has
                    // the matching array. Null entries become empty strings, so the lists keep the
                    // model's item count.
                    observations.Clear();
                    foreach (var item in obs.EnumerateArray()) observations.Add(item.GetString() ?? "");
                }
                if (doc.RootElement.TryGetProperty("RecommendedActions", out var acts) && acts.ValueKind == JsonValueKind.Array)
                {
                    actions.Clear();
                    foreach (var item in acts.EnumerateArray()) actions.Add(item.GetString() ?? "");
                }
            }
        }
        catch { }

        return new ReportInsightsAdviceDto(summary, observations, actions);
    }

    // --- AI Audit Logs ---

    public async Task<PagedReportResultDto<LocalAiAuditLogItemDto>> GetAiAuditLogsAsync(int page = 1, int pageSize = 10)
    {
        // Ordered newest first. The count runs on this same query before paging, so totalCount
        // covers all pages, not only the one returned.
        var query = _context.LocalAiAuditLogs
            .Include(l => l.User)
            .Include(l => l.Organization)
            .AsNoTracking()
            .OrderByDescending(l => l.CreatedAt);

        var totalCount = await query.CountAsync();

        // page is 1-based: page 3 with pageSize 10 skips 20 rows and returns rows 21 to 30. The
        // user's full name and the organization's legal name are read through navigation
        // properties inside the projection.
        var rawItems = await query
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(l => new LocalAiAuditLogItemDto(
                l.Id,
                l.User.FullName,
                l.Organization.LegalName,
                l.OperationType,
                l.ContextTokensCount,
                l.OutputTokensCount,
                l.DurationMs,
                l.CreatedAt))
            .ToListAsync();

        var items = rawItems;

        // The page number and page size are echoed back with the total, so callers can work out
        // how many pages exist.
        return new PagedReportResultDto<LocalAiAuditLogItemDto>(items, totalCount, page, pageSize);
    }

    /// <summary>
    /// Records one row per inference with the operation name and the engine's token and timing
    /// counts. Any exception, including a failed save, is swallowed, so auditing cannot fail the
    /// feature that called it.
    /// </summary>
    private async Task LogAuditAsync(string operationType, int contextTokens, int outputTokens, int durationMs)
    {
        try
        {
            var userId = _orgContext.CurrentContext?.UserId;
            var orgId = _orgContext.CurrentContext?.OrganizationId;

            // An entry needs both ids. A request without a resolved user or organization is not
            // audited.
            if (userId.HasValue && orgId.HasValue)
            {
                var audit = new LocalAiAuditLog
                {
                    Id = Guid.NewGuid(),
                    UserId = userId.Value,
                    OrganizationId = orgId.Value,
                    OperationType = operationType,
                    ContextTokensCount = contextTokens,
                    OutputTokensCount = outputTokens,
                    DurationMs = durationMs,
                    CreatedAt = DateTime.UtcNow
                };
                await _context.LocalAiAuditLogs.AddAsync(audit);
                // The entry is saved at once, so each call's row is committed before the calling
                // method goes on to parse the reply or return. No cancellation token reaches the
                // add or the save.
                await _context.SaveChangesAsync();
            }
        }
        catch { }
    }
}
