using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace GARRORA.Data.Migrations
{
    public partial class Phase5I_AuditLogAndSettingsExtension : Migration
    {
    }
}
