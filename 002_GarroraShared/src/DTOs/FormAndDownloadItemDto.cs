/*
 * Two shapes for the forms and downloads list. The item DTO carries one resource's display data
 * with its file or website link, and the filter request carries optional criteria for choosing
 * items.
 */
using System;
using System.Collections.Generic;

namespace Garrora.Shared.DTOs;

public class FormAndDownloadItemDto
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Country { get; set; } = "India";
    public List<string> ApplicableOrgTypes { get; set; } = new();
    /// <summary>
    /// Both link fields below are nullable, so a consumer must check the one that matches this type
    /// before using it.
    /// </summary>
    public string ResourceType { get; set; } = "DOWNLOADABLE_FILE"; // DOWNLOADABLE_FILE, EXTERNAL_WEBSITE, CARBON_CALCULATOR
    public string? FileDownloadUrl { get; set; }
    public string? ExternalWebsiteUrl { get; set; }
    public string? FileExtension { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsFeatured { get; set; }
}

/// <summary>
/// Every criterion is nullable, and nothing here requires any of them to be set.
/// </summary>
public class FormFilterRequest
{
    public string? Country { get; set; }
    public string? OrgType { get; set; }
    public string? Category { get; set; }
    public string? SearchTerm { get; set; }
}
