using NpgsqlTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using GARRORA.Data;

#nullable disable

namespace GARRORA.Data.Migrations
{
    public partial class InitialCompleteGarroraSchema : Migration
    {
    }
}
