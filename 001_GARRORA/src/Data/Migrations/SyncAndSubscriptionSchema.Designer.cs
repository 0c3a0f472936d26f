using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using GARRORA.Data;

#nullable disable

namespace GARRORA.Data.Migrations
{
    public partial class SyncAndSubscriptionSchema : Migration
    {
    }
}
