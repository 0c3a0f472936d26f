using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace GARRORA.Data.Migrations
{
    [DbContext(typeof(GarroraDbContext))]
    [Migration("20261008123056_Phase5I_AuditLogAndSettingsExtension")]
    public partial class Phase5I_AuditLogAndSettingsExtension : Migration
    {
    }
}
