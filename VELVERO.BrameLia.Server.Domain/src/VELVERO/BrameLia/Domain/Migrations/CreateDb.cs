/*
 * Creates 17 independent SQL Server tables when applied and drops them again when reverted. EF
 * Core's tools find this class through the DbContext attribute, which binds it to DomainContext,
 * and through the Migration attribute, whose id orders it among that context's migrations and is
 * the value written to the migrations history table once Up has run. Up and Down are the two
 * overrides EF Core calls, and Down undoes exactly what Up creates. No table declares a foreign
 * key, an index beyond its primary key or a default value, so each table stands alone and the
 * order of the calls carries no meaning.
 */
using VELVERO.BrameLia.Common.EntityFramework.Migrations;
using VELVERO.BrameLia.Server.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using System;

namespace VELVERO.BrameLia.Domain.Migrations
{
    [DbContext(typeof(DomainContext))]
    [Migration("20160901082503_CreateDb")]
    public partial class CreateDb: MigrationBase
    {
        private const string MIGRATION_ID = "20160901082503_CreateDb";

        /// <summary>
        /// Each CreateTable call gives its table a bigint Uid column with the SQL Server
        /// IdentityColumn strategy, so the database fills Uid as an IDENTITY starting at 1 and
        /// stepping by 1: the first three rows get 1, 2 and 3, and a failed or deleted insert
        /// leaves a gap that is not reused. Explicit Uid values are rejected unless IDENTITY_INSERT
        /// is on. Unsized column types come from EF Core's SQL Server mappings: string becomes
        /// nvarchar(max), int becomes int, long becomes bigint, double becomes float and DateTime
        /// becomes datetime2.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Concept may be NULL; an INSERT statement that omits WorkSheetId or
            // ValueConceptId fails because neither column has a default. WorkSheetId is a plain
            // int with no foreign key, so the database accepts any int there whether or not a
            // WorkSheet row matches it.
            migrationBuilder.CreateTable(
                name: "ConceptWorkSheet",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    WorkSheetId = table.Column<int>(nullable: false),
                    Concept = table.Column<string>(nullable: true),
                    ValueConceptId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // The primary key constraint on Uid takes the name PK_ plus the table name;
                    // SQL Server makes it clustered by default, so rows are stored in Uid order
                    // and no two rows share a Uid. Every table below follows this same pattern.
                    table.PrimaryKey("PK_ConceptWorkSheet", x => x.Uid);
                });

            // All text columns are nullable, and so is ParentId, so apart from the generated Uid a
            // row needs only TreeLevel. ParentId has no foreign key to this or any other table, so
            // it can hold a value that matches no row, and the database never checks TreeLevel
            // against ParentId.
            migrationBuilder.CreateTable(
                name: "Department",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    IdDepartment = table.Column<string>(nullable: true),
                    Name = table.Column<string>(nullable: true),
                    ParentId = table.Column<int>(nullable: true),
                    TreeLevel = table.Column<int>(nullable: false),
                    Description = table.Column<string>(nullable: true),
                    Content = table.Column<string>(nullable: true),
                    Url = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Department", x => x.Uid);
                });

            // DomainId and DomainName are both required, but only Uid carries a uniqueness rule,
            // so two rows with the same DomainId are accepted; code that looks rows up by DomainId
            // must expect more than one match.
            migrationBuilder.CreateTable(
                name: "Domain",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    DomainId = table.Column<string>(nullable: false),
                    DomainName = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Domain", x => x.Uid);
                });

            // Every column is NOT NULL, so an insert must supply ServiceName, ServiceUrl,
            // OrganizationId and ResourceTypeId. OrganizationId and ResourceTypeId are plain int
            // columns that the database does not check against any other table.
            migrationBuilder.CreateTable(
                name: "IGDServices",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    ServiceName = table.Column<string>(nullable: false),
                    ServiceUrl = table.Column<string>(nullable: false),
                    OrganizationId = table.Column<int>(nullable: false),
                    ResourceTypeId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IGDServices", x => x.Uid);
                });

            // FullTextSearch names its type explicitly, but nvarchar(max) is also what the four
            // unsized Name and Description columns get by default, so all five hold text of any
            // length. Apart from Uid, IdDepartment is the only required column.
            migrationBuilder.CreateTable(
                name: "IGD_Fulltext",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    IdDepartment = table.Column<int>(nullable: false),
                    Name_Vi = table.Column<string>(nullable: true),
                    Name_En = table.Column<string>(nullable: true),
                    Description_Vi = table.Column<string>(nullable: true),
                    Description_En = table.Column<string>(nullable: true),
                    FullTextSearch = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IGD_Fulltext", x => x.Uid);
                });

            // Each code or name column here is nullable text, while each of the seven int id
            // columns, ColumnId through UnitID, is NOT NULL, as is CreateTime. For example, an
            // INSERT that sets only Question and CreateTime fails, because the seven int ids have
            // no default to fall back on.
            migrationBuilder.CreateTable(
                name: "IGKSQuestion",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    Question = table.Column<string>(nullable: true),
                    DomainCode = table.Column<string>(nullable: true),
                    OrganizationCode = table.Column<string>(nullable: true),
                    ServiceID = table.Column<string>(nullable: true),
                    CreateTime = table.Column<DateTime>(nullable: false),
                    ObjectID = table.Column<string>(nullable: true),
                    ColumnCode = table.Column<string>(nullable: true),
                    ColumnId = table.Column<int>(nullable: false),
                    AttributeCode = table.Column<string>(nullable: true),
                    AttributeId = table.Column<int>(nullable: false),
                    Cycle = table.Column<string>(nullable: true),
                    CycleId = table.Column<int>(nullable: false),
                    Period = table.Column<string>(nullable: true),
                    PeriodId = table.Column<int>(nullable: false),
                    OutputCode = table.Column<string>(nullable: true),
                    OutputId = table.Column<int>(nullable: false),
                    Dimension = table.Column<string>(nullable: true),
                    DimensionId = table.Column<int>(nullable: false),
                    Unit = table.Column<string>(nullable: true),
                    UnitID = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IGKSQuestion", x => x.Uid);
                });

            // Index is a reserved word in T-SQL; EF Core wraps identifiers in brackets, so the
            // generated CREATE TABLE works, but hand-written SQL must write [Index]. Count and
            // Index are the only required columns besides Uid, and the four text columns may be
            // NULL.
            migrationBuilder.CreateTable(
                name: "IGKSSearchList",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    Word = table.Column<string>(nullable: true),
                    Count = table.Column<int>(nullable: false),
                    OrganizationCode = table.Column<string>(nullable: true),
                    DomainCode = table.Column<string>(nullable: true),
                    Color = table.Column<string>(nullable: true),
                    Index = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IGKSSearchList", x => x.Uid);
                });

            // Only OrganizationId and OrganizationName are required, and the other eight columns
            // may be NULL. ParentCode is plain text with no foreign key, so the database never
            // checks it against OrganizationId values, and OrganizationId itself has no uniqueness
            // rule.
            migrationBuilder.CreateTable(
                name: "Organization",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    OrganizationId = table.Column<string>(nullable: false),
                    OrganizationName = table.Column<string>(nullable: false),
                    OrganizationAddress = table.Column<string>(nullable: true),
                    OrganizationPhone = table.Column<string>(nullable: true),
                    OrganizationFax = table.Column<string>(nullable: true),
                    OrganizationEmail = table.Column<string>(nullable: true),
                    WebSite = table.Column<string>(nullable: true),
                    Tin = table.Column<string>(nullable: true),
                    ParentCode = table.Column<string>(nullable: true),
                    GDVT_OrgCode = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Organization", x => x.Uid);
                });

            // Every text column except ErrorMessage is required, so no log row can be written
            // without its five required strings. IsError is an int, not a bit, so the database
            // stores any int there, not only 0 and 1; TimeExecute is likewise a plain int with no
            // range check.
            migrationBuilder.CreateTable(
                name: "RuleApplyLog",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    WBProcessInstanceID = table.Column<string>(nullable: false),
                    WBActivityInstanceID = table.Column<string>(nullable: false),
                    RuleCode = table.Column<string>(nullable: false),
                    FactID = table.Column<string>(nullable: false),
                    FactLibCode = table.Column<string>(nullable: false),
                    IsError = table.Column<int>(nullable: false),
                    TimeExecute = table.Column<int>(nullable: false),
                    ErrorMessage = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RuleApplyLog", x => x.Uid);
                });

            // WBActivityInstanceID, FactID, FactLibCode and RuleCode are the same four required
            // strings that RuleApplyLog and RuleTestLog carry, but no key or foreign key links the
            // tables, so matching rows across them is left to queries. Message and MessageDetail
            // may be NULL.
            migrationBuilder.CreateTable(
                name: "RuleErrorDetail",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    WBActivityInstanceID = table.Column<string>(nullable: false),
                    FactID = table.Column<string>(nullable: false),
                    FactLibCode = table.Column<string>(nullable: false),
                    RuleCode = table.Column<string>(nullable: false),
                    Message = table.Column<string>(nullable: true),
                    MessageDetail = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RuleErrorDetail", x => x.Uid);
                });

            // Has the same columns, types and nullability as RuleApplyLog except for
            // WBProcessInstanceID, so a RuleApplyLog row fits here once that one column is left
            // out.
            migrationBuilder.CreateTable(
                name: "RuleTestLog",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    WBActivityInstanceID = table.Column<string>(nullable: false),
                    RuleCode = table.Column<string>(nullable: false),
                    FactID = table.Column<string>(nullable: false),
                    FactLibCode = table.Column<string>(nullable: false),
                    IsError = table.Column<int>(nullable: false),
                    TimeExecute = table.Column<int>(nullable: false),
                    ErrorMessage = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RuleTestLog", x => x.Uid);
                });

            // Six text columns are required, WBActivityInstanceID, JSActivityInstanceID, FactID,
            // FactLibCode, Code and Type, along with Status and ModifiedOn; IDTag, Value, Text,
            // Comment and ModifiedBy may be NULL. Status is an int with no check constraint, so
            // any int is stored as given.
            migrationBuilder.CreateTable(
                name: "WBActivityInstanceHistoryData",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    WBActivityInstanceID = table.Column<string>(nullable: false),
                    JSActivityInstanceID = table.Column<string>(nullable: false),
                    FactID = table.Column<string>(nullable: false),
                    FactLibCode = table.Column<string>(nullable: false),
                    Code = table.Column<string>(nullable: false),
                    IDTag = table.Column<string>(nullable: true),
                    Value = table.Column<string>(nullable: true),
                    Text = table.Column<string>(nullable: true),
                    Comment = table.Column<string>(nullable: true),
                    Status = table.Column<int>(nullable: false),
                    ModifiedBy = table.Column<string>(nullable: true),
                    ModifiedOn = table.Column<DateTime>(nullable: false),
                    Type = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WBActivityInstanceHistoryData", x => x.Uid);
                });

            // Every text column is nullable, WBActivityInstanceID included, unlike the history
            // table where it is required. CreatedOn and Reply_CreatedOn are both NOT NULL, so a
            // row with no reply, whose Reply_CreatedBy is NULL, must still carry a Reply_CreatedOn
            // value.
            migrationBuilder.CreateTable(
                name: "WBActivityUserComment",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    WBActivityInstanceID = table.Column<string>(nullable: true),
                    JSActivityInstanceID = table.Column<string>(nullable: true),
                    Content = table.Column<string>(nullable: true),
                    CreatedBy = table.Column<string>(nullable: true),
                    CreatedOn = table.Column<DateTime>(nullable: false),
                    Reply_CreatedBy = table.Column<string>(nullable: true),
                    Reply_CreatedOn = table.Column<DateTime>(nullable: false),
                    Status = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WBActivityUserComment", x => x.Uid);
                });

            // Every column but FileName is required. FromDate and ToDate are separate datetime2
            // columns with no check constraint, so the database accepts a ToDate earlier than
            // FromDate; WorkSheetId is text here and has no uniqueness rule.
            migrationBuilder.CreateTable(
                name: "WorkSheet",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    WorkSheetId = table.Column<string>(nullable: false),
                    TemplateCode = table.Column<string>(nullable: false),
                    WorkCycleId = table.Column<int>(nullable: false),
                    ReportingPeriodId = table.Column<int>(nullable: false),
                    FromDate = table.Column<DateTime>(nullable: false),
                    ToDate = table.Column<DateTime>(nullable: false),
                    FileName = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkSheet", x => x.Uid);
                });

            // The nine text columns and Ngay_HT are required, while all five double columns may be
            // NULL. A double maps to SQL Server float, an approximate binary type, so a value such
            // as 0.1 is stored as the nearest binary fraction, and sums over many rows can differ
            // slightly from exact decimal arithmetic.
            migrationBuilder.CreateTable(
                name: "BU_Mat_Hang",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    ORG_Id = table.Column<string>(nullable: false),
                    MAT_Mat_Hang_Id = table.Column<string>(nullable: false),
                    Ma_Dv = table.Column<string>(nullable: false),
                    Ten_Dv_BHXH = table.Column<string>(nullable: false),
                    Ma_Kho = table.Column<string>(nullable: false),
                    Ngay_HT = table.Column<DateTime>(nullable: false),
                    Ma_Mat_Hang = table.Column<string>(nullable: false),
                    Ma_Mat_Hang_BHXH = table.Column<string>(nullable: false),
                    Ten_Mat_Hang = table.Column<string>(nullable: false),
                    DVT = table.Column<string>(nullable: false),
                    So_Luong_Ton = table.Column<double>(nullable: true),
                    Gia_Nhap_1_Don_Vi = table.Column<double>(nullable: true),
                    Gia_Xuat_1_Don_Vi = table.Column<double>(nullable: true),
                    Gia_Nhap_Tren_TB = table.Column<double>(nullable: true),
                    Gia_Tri = table.Column<double>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BU_Mat_Hang", x => x.Uid);
                });

            // All 14 text columns, Ngay_HT and five of the eight double columns are required;
            // Thanh_Tien_Mua, Thanh_Tien_Duyet and Thanh_Tien may be NULL. None is a computed
            // column, so the database derives no value from another column and stores every figure
            // exactly as the inserting code supplies it.
            migrationBuilder.CreateTable(
                name: "Bao_cao_Mua_Sam_Thuoc",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    ORG_Id = table.Column<string>(nullable: false),
                    MAT_Mat_Hang_Id = table.Column<string>(nullable: false),
                    Noi_Thuc_Hien = table.Column<string>(nullable: false),
                    Tinh_Thanh_pho = table.Column<string>(nullable: false),
                    Quan_Huyen = table.Column<string>(nullable: false),
                    Xa_Phuong = table.Column<string>(nullable: false),
                    Ngay_HT = table.Column<DateTime>(nullable: false),
                    Goi_Thau = table.Column<string>(nullable: false),
                    Ma_so_Dv_trung_thau = table.Column<string>(nullable: false),
                    Ten_Dv_trung_thau = table.Column<string>(nullable: false),
                    Loai_hinh_Dv_trung_thau = table.Column<string>(nullable: false),
                    Trang_thai_hang_hoa = table.Column<string>(nullable: false),
                    Ma_Mat_Hang = table.Column<string>(nullable: false),
                    Ten_Mat_Hang = table.Column<string>(nullable: false),
                    DVT = table.Column<string>(nullable: false),
                    So_Luong = table.Column<double>(nullable: false),
                    Don_Gia_Mua = table.Column<double>(nullable: false),
                    Don_Gia_Mua_TB = table.Column<double>(nullable: false),
                    Gia_Tri = table.Column<double>(nullable: false),
                    Thanh_Tien_Mua = table.Column<double>(nullable: true),
                    Don_Gia_Duyet = table.Column<double>(nullable: false),
                    Thanh_Tien_Duyet = table.Column<double>(nullable: true),
                    Thanh_Tien = table.Column<double>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Bao_cao_Mua_Sam_Thuoc", x => x.Uid);
                });

            // The widest table: every text column is required, while the three DateTime columns
            // Ngay_Bat_Dau, Ngay_Ket_Thuc and Ngay_Hieu_Luc and the five float columns may be
            // NULL. So_Luong, Kich_ThauTinh_Thau and Tr_Luong_Sd are required bigint columns,
            // whereas TK_His, Ngay_He_Thong and So_Luong_Bao_Hiem_Thanh_Toan are int, which caps
            // them at 2,147,483,647. For example, an INSERT that leaves out Ngay_Bat_Dau succeeds,
            // but one that leaves out Tr_Luong_Sd fails.
            migrationBuilder.CreateTable(
                name: "BC_Tinh_Hinh_Su_Dung_Thuoc",
                columns: table => new
                {
                    Uid = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn),
                    Ma_Dv = table.Column<string>(nullable: false),
                    Ten_Dv_BHXH = table.Column<string>(nullable: false),
                    Ma_Cskcb = table.Column<string>(nullable: false),
                    Ma_Tinh = table.Column<string>(nullable: false),
                    Ten_Tinh = table.Column<string>(nullable: false),
                    Ten_Quan_Huyen = table.Column<string>(nullable: false),
                    Ten_Xa_Phuong = table.Column<string>(nullable: false),
                    Loai_Hop_Dong = table.Column<string>(nullable: false),
                    TK_His = table.Column<int>(nullable: false),
                    Ngay_He_Thong = table.Column<int>(nullable: false),
                    Ngay_Bat_Dau = table.Column<DateTime>(nullable: true),
                    Ngay_Ket_Thuc = table.Column<DateTime>(nullable: true),
                    Ma_Nhom_Thuoc = table.Column<string>(nullable: false),
                    Ma_Nhom_Thuoc_HIS = table.Column<string>(nullable: false),
                    Ten_Nhom_Thuoc = table.Column<string>(nullable: false),
                    Ma_Hoat_Chat = table.Column<string>(nullable: false),
                    Ten_Hoat_Chat = table.Column<string>(nullable: false),
                    Ma_Biet_Duoc = table.Column<string>(nullable: false),
                    Ten_Biet_Duoc = table.Column<string>(nullable: false),
                    So_Dang_Ky = table.Column<string>(nullable: false),
                    Ma_Nang_Ham_Luong = table.Column<string>(nullable: false),
                    Ham_Luong = table.Column<string>(nullable: false),
                    Ham_Luong_Den = table.Column<string>(nullable: false),
                    Ma_Duong_Dung = table.Column<string>(nullable: false),
                    Duong_Dung = table.Column<string>(nullable: false),
                    Ma_ATC_Lan_4 = table.Column<string>(nullable: false),
                    Ten_ATC_4 = table.Column<string>(nullable: false),
                    Ma_Nuoc_San_Xuat = table.Column<string>(nullable: false),
                    Nuoc_San_Xuat = table.Column<string>(nullable: false),
                    Ma_Cong_San_Xuat = table.Column<string>(nullable: false),
                    Cong_San_Xuat = table.Column<string>(nullable: false),
                    Ma_Hang_SX = table.Column<string>(nullable: false),
                    Hang_San_Xuat = table.Column<string>(nullable: false),
                    So_Quyet_Dinh_Niem_Yet = table.Column<string>(nullable: false),
                    Ngay_Hieu_Luc = table.Column<DateTime>(nullable: true),
                    So_Luong = table.Column<long>(nullable: false),
                    Kich_ThauTinh_Thau = table.Column<long>(nullable: false),
                    So_Quyet_Dinh_Nhap_Thuoc_Ngoai_DM = table.Column<string>(nullable: false),
                    So_Luong_Bao_Hiem_Thanh_Toan = table.Column<int>(nullable: false),
                    Phan_Nhom_Theo_Bao_Hiem = table.Column<string>(nullable: false),
                    Phan_Nhom_Theo_Bao_Hiem_Moi = table.Column<string>(nullable: false),
                    Can_Chi_Tieu = table.Column<string>(nullable: false),
                    Phan_Nhom_Muc_Huong = table.Column<string>(nullable: false),
                    Da_Duyet = table.Column<string>(nullable: false),
                    Con_Den_Han = table.Column<string>(nullable: false),
                    Tr_Gia_Ke_Hoach_BH = table.Column<double>(nullable: true),
                    Ty_Le_Tham_Gia_BH = table.Column<double>(nullable: true),
                    Tr_Gia_Ke_Hoach_Thu_Phi = table.Column<double>(nullable: true),
                    Tr_Luong_Sd = table.Column<long>(nullable: false),
                    Tr_Thanh_Tien = table.Column<double>(nullable: true),
                    Tr_Bs_Dn_Cung_Ngay = table.Column<double>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BC_Tinh_Hinh_Su_Dung_Thuoc", x => x.Uid);
                });
        }

        /// <summary>
        /// Drops the 17 tables that Up creates, in the same order rather than in reverse, which
        /// works because no table references another. Dropping a table removes all its rows, so
        /// reverting this migration loses every row in these tables, and running Up again yields
        /// empty tables whose Uid counters start over at 1. Any table added to Up needs a matching
        /// DropTable here, or reverting leaves that table behind.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ConceptWorkSheet");

            migrationBuilder.DropTable(
                name: "Department");

            migrationBuilder.DropTable(
                name: "Domain");

            migrationBuilder.DropTable(
                name: "IGDServices");

            migrationBuilder.DropTable(
                name: "IGD_Fulltext");

            migrationBuilder.DropTable(
                name: "IGKSQuestion");

            migrationBuilder.DropTable(
                name: "IGKSSearchList");

            migrationBuilder.DropTable(
                name: "Organization");

            migrationBuilder.DropTable(
                name: "RuleApplyLog");

            migrationBuilder.DropTable(
                name: "RuleErrorDetail");

            migrationBuilder.DropTable(
                name: "RuleTestLog");

            migrationBuilder.DropTable(
                name: "WBActivityInstanceHistoryData");

            migrationBuilder.DropTable(
                name: "WBActivityUserComment");

            migrationBuilder.DropTable(
                name: "WorkSheet");

            migrationBuilder.DropTable(
                name: "BU_Mat_Hang");

            migrationBuilder.DropTable(
                name: "Bao_cao_Mua_Sam_Thuoc");

            migrationBuilder.DropTable(
                name: "BC_Tinh_Hinh_Su_Dung_Thuoc");
        }
    }
}
