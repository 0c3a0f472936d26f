/*
 * Describes a tenant's form or downloadable file linked to a compliance definition and an
 * organization, with its link, title, description, file name and extension.
 */
using System;
using GARRORA.Data.Entities;

namespace Garrora.Shared.Models.Tenant
{
    public class LocalDownloadAndForm : AuditableEntity
    {
        public Guid TenantOrganizationId { get; set; }
        public Guid ComplianceDefinitionId { get; set; }
        public Guid OrganizationId { get; set; }
        public string Link { get; set; } = null!; // Text
        public string Title { get; set; } = null!; // Text
        public string Description { get; set; } = null!;  // Text
        
        public string FileName { get; set; } = null!;
        public string FileExtension { get; set; } = null!;
        public DownloadFileTypes DownloadFileType { get; set; } = DownloadFileTypes.Form;
       
    }

     /// <summary>
     /// default(DownloadFileTypes) is None, yet new objects start as Form through the initializer
     /// on DownloadFileType.
     /// </summary>
     public enum DownloadFileTypes{None=0, Form=1, Download=2}
}
