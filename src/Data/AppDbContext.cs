using CalendarApp.Models;
using Microsoft.EntityFrameworkCore;

namespace CalendarApp.Data;

public class AppDbContext : DbContext
{
    /// <summary>現行スキーマ版（PRAGMA user_version）。移行の最終到達点。</summary>
    public const int CurrentSchemaVersion = 18;

    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    // テーブル名は挙動互換のためプロパティ名から推定する規約に任せる（Events/Reminders/Settings/Tags）。
    public DbSet<CalendarEvent> Events => Set<CalendarEvent>();
    public DbSet<Reminder> Reminders => Set<Reminder>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<Category> Categories => Set<Category>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Settings rows are keyed by the Key string, so each key exists once. V18 reads the
        // SyncUserId row of this table directly in SQL.
        modelBuilder.Entity<Setting>().HasKey(s => s.Key);

        modelBuilder.Entity<Reminder>()
            .HasOne<CalendarEvent>(r => r.Event)
            .WithMany(e => e.Reminders)
            .HasForeignKey(r => r.EventId)
            .OnDelete(DeleteBehavior.Cascade);

        // タグの親子関係（自己参照）：親を消したら子も消す
        modelBuilder.Entity<Tag>()
            .HasOne<Tag>(t => t.Parent)
            .WithMany(t => t.Children)
            .HasForeignKey(t => t.ParentId)
            .OnDelete(DeleteBehavior.Cascade);

        // イベント↔タグの多対多（EventTags）
        modelBuilder.Entity<CalendarEvent>()
            .HasMany(e => e.Tags)
            .WithMany(t => t.Events)
            .UsingEntity("EventTags",
                         l => l.HasOne(typeof(Tag)).WithMany().HasForeignKey("TagId").OnDelete(DeleteBehavior.Cascade),
                         r => r.HasOne(typeof(CalendarEvent)).WithMany().HasForeignKey("EventId").OnDelete(DeleteBehavior.Cascade));

        // イベント↔カテゴリの複合キー結合
        modelBuilder.Entity<EventCategory>(b =>
        {
            // Uses the same table name and composite key as the SQL in ApplyEventCategoriesV17, so
            // EF reads exactly the rows that step writes.
            b.ToTable("EventCategories");
            // An event can link to a given category at most once. V17 keeps this with its
            // per-event seen set and INSERT OR IGNORE.
            b.HasKey(x => new { x.EventId, x.CategoryId });
            b.HasOne(x => x.Event).WithMany(e => e.EventCategories)
                .HasForeignKey(x => x.EventId).OnDelete(DeleteBehavior.Cascade);
            b.HasOne(x => x.Category).WithMany()
                .HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.Cascade);
        });

        // 全デバイス共有ID（SyncId）に一意インデックス
        modelBuilder.Entity<CalendarEvent>().HasIndex(e => e.SyncId).IsUnique();
        // These unique indexes match the IX_{table}_SyncId indexes that V8 creates in SQL. SQLite
        // compares text case-sensitively by default, so 'abc' and 'ABC' could both exist; V13
        // therefore folds case and stores SyncIds uppercased.
        modelBuilder.Entity<Tag>().HasIndex(t => t.SyncId).IsUnique();
        modelBuilder.Entity<Category>().HasIndex(c => c.SyncId).IsUnique();
    }

    /// <summary>
    /// PRAGMA user_version ベースの順序付きマイグレーションを実行する。
    /// 各段はそれぞれ単一トランザクションで適用し、冪等に実装する。
    /// </summary>
    public void MigrateSchema()
    {
        ExecuteNonQuery("PRAGMA foreign_keys = ON;");

        var v = GetUserVersion();
        // Step order matters: V6 copies ColorTag into CategoryColors, which V17 parses, and V8
        // adds the SyncId and IsDeleted columns that V13 and V17 query.
        if (v < 1) { RunInTransaction(() => { ApplyCompatibilityMigrationV1(); SetUserVersion(1); }); v = 1; }
        if (v < 2) { RunInTransaction(() => { ApplyIndexesV2(); SetUserVersion(2); }); v = 2; }
        if (v < 3) { RunInTransaction(() => { ApplyRecurrenceFieldsV3(); SetUserVersion(3); }); v = 3; }
        if (v < 4) { RunInTransaction(() => { ApplyCategoriesV4(); SetUserVersion(4); }); v = 4; }
        if (v < 5) { RunInTransaction(() => { ApplyUrlFieldsV5(); SetUserVersion(5); }); v = 5; }
        if (v < 6) { RunInTransaction(() => { ApplyMultiCategoryV6(); SetUserVersion(6); }); v = 6; }
        if (v < 7) { RunInTransaction(() => { ApplyExtraLocationUrlV7(); SetUserVersion(7); }); v = 7; }
        if (v < 8) { RunInTransaction(() => { ApplyGlobalIdsV8(); SetUserVersion(8); }); v = 8; }
        if (v < 9) { RunInTransaction(() => { AddColumnIfMissing("Events", "IsDirty", "INTEGER NOT NULL DEFAULT 0"); SetUserVersion(9); }); v = 9; }
        if (v < 10)
        {
            RunInTransaction(() =>
            {
                AddColumnIfMissing("Tags", "UpdatedAt", "TEXT NULL");
                AddColumnIfMissing("Tags", "IsDirty", "INTEGER NOT NULL DEFAULT 0");
                // This runs after the column is added in the same transaction, so every existing
                // tag row ends up flagged, deleted or not. By contrast, v9 leaves existing events
                // at IsDirty 0.
                ExecuteNonQuery("UPDATE \"Tags\" SET \"IsDirty\" = 1;");
                SetUserVersion(10);
            });
            v = 10;
        }
        if (v < 11)
        {
            RunInTransaction(() =>
            {
                AddColumnIfMissing("Categories", "UpdatedAt", "TEXT NULL");
                AddColumnIfMissing("Categories", "IsDirty", "INTEGER NOT NULL DEFAULT 0");
                ExecuteNonQuery("UPDATE \"Categories\" SET \"IsDirty\" = 1;");
                SetUserVersion(11);
            });
            v = 11;
        }
        if (v < 12)
        {
            RunInTransaction(() =>
            {
                AddColumnIfMissing("Events", "IsPrivate", "INTEGER NOT NULL DEFAULT 0");
                AddColumnIfMissing("Events", "PendingServerDelete", "INTEGER NOT NULL DEFAULT 0");
                SetUserVersion(12);
            });
            v = 12;
        }
        if (v < 13)
        {
            RunInTransaction(() =>
            {
                // SyncId の大文字小文字違いの重複を畳み込み、代表行以外を削除する。
                NormalizeSyncIdCaseV13();
                SetUserVersion(13);
            });
            v = 13;
        }
        if (v < 14)
        {
            RunInTransaction(() =>
            {
                // 共有イベントの登録者ID。
                AddColumnIfMissing("Events", "OwnerUserId", "TEXT NULL");
                SetUserVersion(14);
            });
            v = 14;
        }
        if (v < 15)
        {
            RunInTransaction(() =>
            {
                // 共有スケジュール仕様：登録者表示名 / 非表示フラグ
                AddColumnIfMissing("Events", "OwnerName", "TEXT NULL");
                AddColumnIfMissing("Events", "IsHidden", "INTEGER NOT NULL DEFAULT 0");
                SetUserVersion(15);
            });
            v = 15;
        }
        if (v < 16)
        {
            RunInTransaction(() =>
            {
                AddColumnIfMissing("Events", "RecurrenceWeekdays", "TEXT NULL");
                AddColumnIfMissing("Events", "RecurrenceMonthEnd", "INTEGER NOT NULL DEFAULT 0");
                SetUserVersion(16);
            });
            v = 16;
        }
        if (v < 17)
        {
            RunInTransaction(() =>
            {
                ApplyEventCategoriesV17();
                SetUserVersion(17);
            });
            v = 17;
        }
        // This block compares against CurrentSchemaVersion rather than 18. Raising the constant
        // without adding a new block would rerun V18 on databases already at 18 and then stamp the
        // new number.
        if (v < CurrentSchemaVersion)
        {
            RunInTransaction(() =>
            {
                // タグ・カテゴリを登録者（OwnerUserId）ごとに隔離する。
                // 自分の登録でないイベントからタグ/カテゴリの結び付きを外す。
                ApplyPersonalTagsCategoriesV18();
                SetUserVersion(CurrentSchemaVersion);
            });
            v = CurrentSchemaVersion;
        }
    }


    /// <summary>
    /// タグ・カテゴリを登録者ごとに隔離する。
    /// 自分の登録でない（OwnerUserId が自分の SyncUserId と
    /// 一致しない）イベントから、結び付いているタグ（EventTags）・カテゴリ
    /// （EventCategories）を外す。タグ・カテゴリ自体はここでは消さない。
    /// </summary>
    private void ApplyPersonalTagsCategoriesV18()
    {
        // An event counts as another user's only when OwnerUserId is not NULL and differs,
        // case-sensitively, from the Settings value stored under SyncUserId. Events with a NULL
        // owner keep their links. When there is no SyncUserId row, COALESCE supplies an empty
        // string, so every event with a non-empty owner loses its tag links.
        ExecuteNonQuery(
            "DELETE FROM \"EventTags\" WHERE \"EventId\" IN (SELECT \"Id\" FROM \"Events\"" +
            "\r\n            WHERE \"OwnerUserId\" IS NOT NULL" +
            "\r\n              AND \"OwnerUserId\" <> COALESCE((SELECT \"Value\" FROM \"Settings\" WHERE \"Key\" = 'SyncUserId'), ''));");
        // Applies the same owner filter to category links; this table exists at this point because
        // v17 always runs before this step.
        ExecuteNonQuery(
            "DELETE FROM \"EventCategories\" WHERE \"EventId\" IN (SELECT \"Id\" FROM \"Events\"" +
            "\r\n            WHERE \"OwnerUserId\" IS NOT NULL" +
            "\r\n              AND \"OwnerUserId\" <> COALESCE((SELECT \"Value\" FROM \"Settings\" WHERE \"Key\" = 'SyncUserId'), ''));");
    }

    /// <summary>
    /// v17：イベント↔カテゴリを複合キー結合テーブル（EventCategories）へ移行する
    /// （1回限りの変換。対応するカテゴリが無い値は読み飛ばす）。
    /// </summary>
    private void ApplyEventCategoriesV17()
    {
        // 旧カラム（CategoryColors）は DROP せず維持する。
        ExecuteNonQuery(
            "CREATE TABLE IF NOT EXISTS \"EventCategories\" (\r\n" +
            "            \"EventId\" INTEGER NOT NULL,\r\n" +
            "            \"CategoryId\" INTEGER NOT NULL,\r\n" +
            "            \"Position\" INTEGER NOT NULL DEFAULT 0,\r\n" +
            "            CONSTRAINT \"PK_EventCategories\" PRIMARY KEY (\"EventId\", \"CategoryId\"),\r\n" +
            "            CONSTRAINT \"FK_EventCategories_Events_EventId\" FOREIGN KEY (\"EventId\") " +
            "REFERENCES \"Events\" (\"Id\") ON DELETE CASCADE,\r\n" +
            "            CONSTRAINT \"FK_EventCategories_Categories_CategoryId\" FOREIGN KEY (\"CategoryId\") " +
            "REFERENCES \"Categories\" (\"Id\") ON DELETE CASCADE);");
        // The primary key starts with EventId, so lookups by event are already indexed; this index
        // serves lookups from a category to its events.
        ExecuteNonQuery(
            "CREATE INDEX IF NOT EXISTS \"IX_EventCategories_CategoryId\" ON \"EventCategories\" (\"CategoryId\");");

        // The reads and inserts below use raw commands on EF's connection, and each is given
        // _migrationTx so it runs inside this step's transaction.
        var connection = Database.GetDbConnection();

        // 色（大文字小文字無視）→ カテゴリID。同色重複は後に読んだ行（未削除・並び順が前・Id が小さい行）が勝つ。
        var colorToId = new Dictionary<string, int>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = _migrationTx;
            // Example of the tie rule: active categories 5 and 3 both '#ff0000' with equal
            // SortOrder are read as 5 then 3, so 3 overwrites 5 under the key '#FF0000'.
            cmd.CommandText = "SELECT \"Id\", \"ColorHex\" FROM \"Categories\"\r\n" +
                "                ORDER BY \"IsDeleted\" DESC, \"SortOrder\" DESC, \"Id\" DESC;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                colorToId[reader.GetString(1).ToUpperInvariant()] = reader.GetInt32(0);
            }
        }

        // 各イベントの CategoryColors（旧 ColorTag の値）を解く
        var rows = new List<(int EventId, string Raw)>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = _migrationTx;
            // Events whose CategoryColors is NULL or empty are not read, so they end up with no
            // category links.
            cmd.CommandText = "SELECT \"Id\", \"CategoryColors\" FROM \"Events\"\r\n" +
                "                WHERE \"CategoryColors\" IS NOT NULL AND \"CategoryColors\" <> '';";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) rows.Add((reader.GetInt32(0), reader.GetString(1)));
        }
        // 読み取りを全件終えてから書き込む
        foreach (var (eventId, raw) in rows)
        {
            // pos advances only when a row is written, so positions have no gaps. For
            // "#ff0000,#123456,#00ff00", where #123456 matches no category, red gets Position 0
            // and green gets 1.
            var pos = 0;
            var seen = new HashSet<int>();
            // A value such as "#ff0000, ,#00FF00" yields two colours; blanks are dropped and spaces
            // trimmed.
            foreach (var color in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!colorToId.TryGetValue(color.ToUpperInvariant(), out var catId)) continue;
                if (!seen.Add(catId)) continue; // 同一イベントの重複（大小違い含む）は最初に勝った方のみ
                using var cmd = connection.CreateCommand();
                cmd.Transaction = _migrationTx;
                // INSERT OR IGNORE keeps a link already present in EventCategories, with its
                // existing Position, instead of failing on the primary key.
                cmd.CommandText = "INSERT OR IGNORE INTO \"EventCategories\" (\"EventId\", \"CategoryId\", \"Position\") " +
                    "VALUES ($e, $c, $p);";
                AddParam(cmd, "$e", eventId);
                AddParam(cmd, "$c", catId);
                AddParam(cmd, "$p", pos++);
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Creates the parameter through the command itself, so the provider binds the value instead of
    /// it being pasted into the SQL text.
    /// </summary>
    private static void AddParam(System.Data.Common.DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    /// <summary>
    /// 13次（v13）：SyncId の大文字小文字を畳み込む。
    /// 大文字小文字違いの重複は最小 Id の行を代表として残し、他の行は削除する。
    /// 参照を持つテーブルから先に整理してFK制約違反を避ける。
    /// </summary>
    private void NormalizeSyncIdCaseV13()
    {
        // タグ ← イベントとの紐付け（EventTags）が先
        // ① 大小違いのタグを参照する行を代表（正規化後のMIN）に寄せ替える
        ExecuteNonQuery(
            "UPDATE OR IGNORE \"EventTags\"\r\n" +
            "            SET \"TagId\" = (\r\n" +
            "                SELECT MIN(t.\"Id\") FROM \"Tags\" t\r\n" +
            "                WHERE UPPER(t.\"SyncId\") = (SELECT UPPER(d.\"SyncId\") FROM \"Tags\" d WHERE d.\"Id\" = \"EventTags\".\"TagId\")\r\n" +
            "            )\r\n" +
            "            WHERE \"TagId\" NOT IN (SELECT MIN(\"Id\") FROM \"Tags\" GROUP BY UPPER(\"SyncId\"));");
        // 寄せ替えできなかった重複紐付け行を消す
        ExecuteNonQuery(
            "DELETE FROM \"EventTags\"\r\n" +
            "            WHERE \"TagId\" NOT IN (SELECT MIN(\"Id\") FROM \"Tags\" GROUP BY UPPER(\"SyncId\"));");
        // 子タグの親参照
        ExecuteNonQuery(
            "UPDATE \"Tags\"\r\n" +
            "            SET \"ParentId\" = (\r\n" +
            "                SELECT MIN(t.\"Id\") FROM \"Tags\" t\r\n" +
            "                WHERE UPPER(t.\"SyncId\") = (SELECT UPPER(d.\"SyncId\") FROM \"Tags\" d WHERE d.\"Id\" = \"Tags\".\"ParentId\")\r\n" +
            "            )\r\n" +
            "            WHERE \"ParentId\" IS NOT NULL\r\n" +
            "              AND \"ParentId\" NOT IN (SELECT MIN(\"Id\") FROM \"Tags\" GROUP BY UPPER(\"SyncId\"));");
        // 代表行を残して大小違い行を消す
        ExecuteNonQuery(
            "DELETE FROM \"Tags\" WHERE \"Id\" NOT IN (SELECT MIN(\"Id\") FROM \"Tags\" GROUP BY UPPER(\"SyncId\"));");
        // Uppercasing runs only after the duplicate deletes; if it ran first, case variants would
        // become equal and break the unique SyncId index from v8. The survivor of a group is its
        // lowest Id: tags 4 'abc' and 9 'ABC' leave tag 4 with SyncId 'ABC'.
        ExecuteNonQuery(
            "UPDATE \"Tags\" SET \"SyncId\" = UPPER(\"SyncId\") WHERE \"SyncId\" IS NOT NULL;");

        // イベント
        ExecuteNonQuery(
            "DELETE FROM \"Events\" WHERE \"Id\" NOT IN (SELECT MIN(\"Id\") FROM \"Events\" GROUP BY UPPER(\"SyncId\"));");
        // Unlike tags, the duplicate events deleted above have no links re-pointed first, so the
        // EventTags cascade drops their tag links. Rows with a NULL SyncId also form one group, so
        // only the lowest such Id survives.
        ExecuteNonQuery(
            "UPDATE \"Events\" SET \"SyncId\" = UPPER(\"SyncId\") WHERE \"SyncId\" IS NOT NULL;");

        // カテゴリ
        ExecuteNonQuery(
            "DELETE FROM \"Categories\" WHERE \"Id\" NOT IN (SELECT MIN(\"Id\") FROM \"Categories\" GROUP BY UPPER(\"SyncId\"));");
        // Categories follow the same pattern: the lowest Id per case-folded SyncId survives, and
        // the survivors are then uppercased.
        ExecuteNonQuery(
            "UPDATE \"Categories\" SET \"SyncId\" = UPPER(\"SyncId\") WHERE \"SyncId\" IS NOT NULL;");
    }


    /// <summary>
    /// 8次（v8）：全デバイス共有ID（SyncId）と削除フラグを追加し、
    /// 未設定の行に UUID 形式の ID を振って一意インデックスを張る。
    /// </summary>
    private void ApplyGlobalIdsV8()
    {
        // Columns are added only when absent, and only rows whose SyncId is NULL or empty get a
        // value, so rows that already have one keep it.
        foreach (var table in new[] { "Events", "Tags", "Categories" })
        {
            AddColumnIfMissing(table, "SyncId", "TEXT NULL");
            AddColumnIfMissing(table, "IsDeleted", "INTEGER NOT NULL DEFAULT 0");
            // Builds a random version-4 UUID string for each row: hex groups of 8, 4, 4, 4 and 12
            // characters, with the third group starting with 4 and the fourth with 8, 9, a or b,
            // all uppercased. randomblob is evaluated per row, so each row gets its own value.
            ExecuteNonQuery(
                $"UPDATE \"{table}\" SET \"SyncId\" = upper(\r\n" +
                "                lower(hex(randomblob(4))) || '-' || lower(hex(randomblob(2))) || '-4' ||\r\n" +
                "                substr(lower(hex(randomblob(2))), 2) || '-' ||\r\n" +
                "                substr('89ab', abs(random()) % 4 + 1, 1) || substr(lower(hex(randomblob(2))), 2) || '-' ||\r\n" +
                "                lower(hex(randomblob(6)))\r\n" +
                "            ) WHERE \"SyncId\" IS NULL OR \"SyncId\" = '';");
            // The unique index is created after the fill, so existing rows already hold distinct
            // values. A duplicate SyncId at this point would make the index creation, and with it
            // the whole step, fail and roll back.
            ExecuteNonQuery(
                $"CREATE UNIQUE INDEX IF NOT EXISTS \"IX_{table}_SyncId\" ON \"{table}\" (\"SyncId\");");
        }
    }

    /// <summary>拡張施設名／拡張ファイルURLの列（複数施設・URL対応）。</summary>
    private void ApplyExtraLocationUrlV7()
    {
        AddColumnIfMissing("Events", "ExtraLocations", "TEXT NULL");
        AddColumnIfMissing("Events", "ExtraUrls", "TEXT NULL");
    }

    /// <summary>カテゴリ色の複数選択に合わせて CategoryColors カラムを追加（v6）。</summary>
    private void ApplyMultiCategoryV6()
    {
        // The copy below fills only rows whose CategoryColors is still NULL, so values already
        // present are kept; V17 later splits this column on commas.
        AddColumnIfMissing("Events", "CategoryColors", "TEXT NULL");
        // 既存データは ColorTag の値から CategoryColors を初期化する
        ExecuteNonQuery(
            "UPDATE \"Events\" SET \"CategoryColors\" = \"ColorTag\"\r\n" +
            "            WHERE \"CategoryColors\" IS NULL AND \"ColorTag\" IS NOT NULL;");
    }

    /// <summary>URL対応の列。</summary>
    private void ApplyUrlFieldsV5()
    {
        AddColumnIfMissing("Events", "Url", "TEXT NULL");
        AddColumnIfMissing("Events", "UrlAutoOpen", "INTEGER NOT NULL DEFAULT 1");
        AddColumnIfMissing("Events", "UrlLastOpened", "TEXT NULL");
    }

    /// <summary>カテゴリ。</summary>
    private void ApplyCategoriesV4()
    {
        ExecuteNonQuery(
            "CREATE TABLE IF NOT EXISTS \"Categories\" (\r\n" +
            "            \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_Categories\" PRIMARY KEY AUTOINCREMENT,\r\n" +
            "            \"Name\" TEXT NOT NULL,\r\n" +
            "            \"ColorHex\" TEXT NOT NULL,\r\n" +
            "            \"SortOrder\" INTEGER NOT NULL DEFAULT 0);");
    }

    /// <summary>繰り返し回数・N週ごと（間隔）を追加。</summary>
    private void ApplyRecurrenceFieldsV3()
    {
        AddColumnIfMissing("Events", "RecurrenceInterval", "INTEGER NOT NULL DEFAULT 1");
        AddColumnIfMissing("Events", "RecurrenceCount", "INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// 実行中の移行段のトランザクション（各段の全コマンドで共有する）。
    /// </summary>
    private System.Data.Common.DbTransaction? _migrationTx;

    /// <summary>
    /// Opens the connection if needed, begins a transaction and publishes it in _migrationTx for
    /// every helper the body calls. Any exception rolls the transaction back and is rethrown, so
    /// MigrateSchema stops at the failing step with user_version still at the last committed step.
    /// The finally block clears the field so commands issued after the step are not tied to a
    /// finished transaction.
    /// </summary>
    private void RunInTransaction(Action body)
    {
        var connection = Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open) connection.Open();
        using var tx = connection.BeginTransaction();
        _migrationTx = tx;
        try
        {
            body();
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
        finally
        {
            _migrationTx = null;
        }
    }

    /// <summary>
    /// Every statement is guarded by a column check or IF NOT EXISTS, so running it on a database
    /// that already has these columns and tables changes nothing.
    /// </summary>
    private void ApplyCompatibilityMigrationV1()
    {
        // Events テーブル
        AddColumnIfMissing("Events", "RecurrenceType", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing("Events", "RecurrenceEndDate", "TEXT NULL");
        AddColumnIfMissing("Events", "ExceptionDates", "TEXT NULL");
        // Reminders テーブル
        AddColumnIfMissing("Reminders", "LastNotified", "TEXT NULL");

        // タグテーブル
        ExecuteNonQuery(
            "CREATE TABLE IF NOT EXISTS \"Tags\" (\r\n" +
            "            \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_Tags\" PRIMARY KEY AUTOINCREMENT,\r\n" +
            "            \"Name\" TEXT NOT NULL);");
        // タグの親子対応（Parent任意）
        AddColumnIfMissing("Tags", "ParentId", "INTEGER NULL");
        // Created after Tags because its foreign key names that table. With foreign keys on,
        // deleting an event or a tag also removes its link rows.
        ExecuteNonQuery(
            "CREATE TABLE IF NOT EXISTS \"EventTags\" (\r\n" +
            "            \"EventId\" INTEGER NOT NULL,\r\n" +
            "            \"TagId\" INTEGER NOT NULL,\r\n" +
            "            CONSTRAINT \"PK_EventTags\" PRIMARY KEY (\"EventId\", \"TagId\"),\r\n" +
            "            CONSTRAINT \"FK_EventTags_Events_EventId\" FOREIGN KEY (\"EventId\") " +
            "REFERENCES \"Events\" (\"Id\") ON DELETE CASCADE,\r\n" +
            "            CONSTRAINT \"FK_EventTags_Tags_TagId\" FOREIGN KEY (\"TagId\") " +
            "REFERENCES \"Tags\" (\"Id\") ON DELETE CASCADE);");
    }

    private void ApplyIndexesV2()
    {
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS \"IX_Events_StartTime\" ON \"Events\" (\"StartTime\");");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS \"IX_Events_EndTime\" ON \"Events\" (\"EndTime\");");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS \"IX_Events_RecurrenceType\" ON \"Events\" (\"RecurrenceType\");");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS \"IX_Reminders_EventId\" ON \"Reminders\" (\"EventId\");");
        // IsNotified comes first, so queries filtering on IsNotified alone, or on both columns,
        // can use this index.
        ExecuteNonQuery(
            "CREATE INDEX IF NOT EXISTS \"IX_Reminders_IsNotified_LastNotified\" ON \"Reminders\" (\"IsNotified\", \"LastNotified\");");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS \"IX_Tags_ParentId_Name\" ON \"Tags\" (\"ParentId\", \"Name\");");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS \"IX_EventTags_TagId\" ON \"EventTags\" (\"TagId\");");
    }

    private void ExecuteNonQuery(string sql)
    {
        var connection = Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open) connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.Transaction = _migrationTx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private void AddColumnIfMissing(string table, string column, string definition)
    {
        var connection = Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open) connection.Open();
        bool exists;
        using (var check = connection.CreateCommand())
        {
            check.Transaction = _migrationTx;
            check.CommandText = $"PRAGMA table_info({table});";
            using var reader = check.ExecuteReader();
            exists = false;
            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }

        // If the table itself does not exist, table_info returns no rows, so the ALTER runs and
        // fails, and the step rolls back.
        if (!exists)
        {
            using var alter = connection.CreateCommand();
            alter.Transaction = _migrationTx;
            alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
            alter.ExecuteNonQuery();
        }
    }

    private int GetUserVersion()
    {
        var connection = Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open) connection.Open();

        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private void SetUserVersion(int version)
    {
        // user_version は SQL パラメータを使えないため、整数を直接埋め込む
        ExecuteNonQuery($"PRAGMA user_version = {version};");
    }
}
