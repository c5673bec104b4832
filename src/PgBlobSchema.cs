/*
 * Checks, creates or upgrades the PgBlob PostgreSQL schema before use. EnsureAsync works inside
 * one transaction held under an advisory lock. It reads the stored version, creates the schema
 * from an embedded script when nothing exists and applies embedded migration scripts one step at a
 * time. It then checks the required columns, an index, a trigger and the final version before
 * committing. Script loads the SQL resources, Command rewrites the default schema name to the
 * requested one, and every failed check throws the exception that Mismatch builds.
 */
using System.Linq;
using System.Reflection;
using System.Threading;
using Npgsql;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

internal static class PgBlobSchema
{
    /// <summary>
    /// One upgrade step: running the Resource script moves the stored version from From to To.
    /// </summary>
    private sealed record Migration(int From,int To,string Resource);

    /// <summary>
    /// Steps are found by From, so each starting version may appear at most once; a version below 8
    /// has no path and is rejected.
    /// </summary>
    private static readonly Migration[] Migrations=
    [
        new(8,9,"Scripts.schema_patch.8_9.sql")
    ];

    /// <summary>
    /// Maps each table to its space-separated required column names; EnsureAsync expands them to
    /// table.column and fails if any is absent, whatever the version.
    /// </summary>
    private static readonly Dictionary<string,string>RequiredColumns=new(){
        ["format"]="version",
        ["indexes"]="id name fields revision generation document_epoch next_doc next_token partition_size visibility_floor terms_ready acl_revision access_ready shared_token_revision",
        ["tokens"]="index_id id field value_id string_value number_value decimal_value date_value guid_value text_value terms text_search text_search_version",["documents"]="index_id id uid updated holders bindings has_parts",["pending"]="index_id id bindings estimated_bytes",["blocks"]="index_id field partition version min_token max_token payload chunk min_doc max_doc",["holders"]="index_id id uid",["visibility_changes"]="index_id id revision acl_revision holders",["terms"]="index_id field term token",["document_parts"]="index_id id field part payload",["field_revisions"]="index_id field revision",["access_blocks"]="index_id holder partition version payload",["access_pending"]="index_id id old_holders holders estimated_bytes",["statistics"]="singleton updated_at producers",["document_demand"]="index_id uid page_seen count_seen last_seen",["schema_migrations"]="version applied_at description"};

    /// <summary>
    /// The format table must report this version after creation or migration, so the last step's To
    /// must equal it.
    /// </summary>
    internal const int CurrentVersion=9;

    /// <summary>
    /// Returns the text of the one embedded resource whose name ends with suffix; Single throws if
    /// none or several match, so each suffix must be unique.
    /// </summary>
    internal static async Task<string>Script(string suffix,CancellationToken ct=default)
    {
        var assembly=typeof(PgBlobProvider).Assembly;
        using var reader=new StreamReader(assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n=>n.EndsWith(suffix,StringComparison.Ordinal)))!);
        return await reader.ReadToEndAsync(ct);
    }

    internal static async Task EnsureAsync(NpgsqlConnection connection,PgBlobOptions options,CancellationToken ct,Action? countCommand=null,string schema="search_engine_blob")
    {
        NpgsqlTransaction? tx=null;
        // The closure captures tx, so commands built after the transaction starts run inside it;
        // each call also reports itself through countCommand.
        NpgsqlCommand Command(string sql)
        {
            countCommand?.Invoke();
            // Scripts and queries are written against search_engine_blob and retargeted here; with
            // the default schema the replacement changes nothing.
            return new(sql.Replace("search_engine_blob",schema,StringComparison.Ordinal),connection,tx){
                CommandTimeout=options.CommandTimeoutSeconds
            };
        }
        async Task Exec(string sql)
        {
            await using var command=Command(sql);await command.ExecuteNonQueryAsync(ct);
        }
        async Task<bool>Scalar(string sql)
        {
            // Expects one non-null boolean; a null result would throw on the cast.
            await using var command=Command(sql);return (bool)(await command.ExecuteScalarAsync(ct))!;
        }
        // The schema name is spliced into SQL text, so it must be 1 to 63 characters, start with a
        // lowercase letter and hold only lowercase letters, digits and underscores.
        if(schema.Length is<1or>63||schema[0] is not (>='a'and<='z')||schema.Any(c=>c is not(>='a'and<='z'or>='0'and<='9'or'_')))throw new ArgumentException("Invalid schema identifier.",nameof(schema));
        tx=await connection.BeginTransactionAsync(ct);
        try{
            // Makes concurrent callers wait on a fixed key; the lock is held until this
            // transaction ends.
            await Exec("select pg_advisory_xact_lock(1346847281)");
            int?version=null;
            if((await Scalar("select to_regclass('search_engine_blob.format') is not null"))==true)
            {
                await using var command=Command("select version from search_engine_blob.format");
                await using var reader=await command.ExecuteReaderAsync(ct);
                // A format table with no row or a null version is reported as an absent version.
                if(!await reader.ReadAsync(ct)||reader.IsDBNull(0))throw Mismatch(null,"");
                version=reader.GetInt32(0);
                if(await reader.ReadAsync(ct))throw Mismatch(version,"В таблице format найдено несколько версий.");
            }
            // This also rejects an empty database, whose version is null, when automatic migration
            // is off.
            if(version!=CurrentVersion&&!options.AutoMigrateSchema)throw Mismatch(version,"Автоматическое обновление выключено (AutoMigrateSchema=false). Выполните миграции отдельно перед запуском.");
            // A null version compares false here and falls through to creation.
            if(version>CurrentVersion)throw Mismatch(version,"База новее библиотеки. Обновите приложение; автоматическое понижение версии запрещено.");
            if(version is null)
            {
                // Refuses to create the schema where it already holds tables, views or sequences
                // but no format table.
                if((await Scalar("select exists(select 1 from pg_class c join pg_namespace n on n.oid=c.relnamespace where n.nspname='search_engine_blob' and c.relkind in ('r','p','v','m','S'))"))==true)throw Mismatch(null,"");
                await Exec(await Script("Scripts.schema.sql",ct));version=CurrentVersion;options.FaultPoint?.Invoke("schema-created");
            }
            // Example: stored version 8 runs the 8_9 script, version becomes 9 and the loop stops;
            // version 7 finds no step and throws.
            while(version<CurrentVersion)
            {
                var migration=Migrations.SingleOrDefault(m=>m.From==version)??throw Mismatch(version,"Для этой старой версии нет поддерживаемого пути миграции. Данные не изменены.");
                options.Log?.Invoke($"Обновление схемы PgBlob {migration.From} → {migration.To}…");
                await Exec(await Script(migration.Resource,ct));version=migration.To;options.FaultPoint?.Invoke($"schema-migrated-{migration.From}-{migration.To}");
            }
            var found=new HashSet<string>(StringComparer.Ordinal);bool generatedText=false;
            await using(var command=Command("select c.relname,a.attname,a.attgenerated::text from pg_attribute a\njoin pg_class c on c.oid=a.attrelid join pg_namespace n on n.oid=c.relnamespace\nwhere n.nspname='search_engine_blob' and c.relkind in ('r','p') and a.attnum>0 and not a.attisdropped"))
            {
                await using var reader=await command.ExecuteReaderAsync(ct);
                while(await reader.ReadAsync(ct))
                {
                    // attgenerated is empty for ordinary columns, so any other text marks
                    // text_search as generated.
                    var column=reader.GetString(0)+"."+reader.GetString(1);found.Add(column);if(column=="tokens.text_search"&&reader.GetString(2).Length!=0)generatedText=true;
                }
            }
            string[]missing=RequiredColumns.SelectMany(t=>(t.Value.Split(' ').Select(c=>t.Key+"."+c))).Where(c=>!found.Contains(c)).ToArray();
            if(missing.Length>0)throw Mismatch(version,"Отсутствуют обязательные столбцы: "+string.Join(", ",missing)+". Проверьте применённые миграции.");
            if(generatedText)throw Mismatch(version,"tokens.text_search должен быть обычным, а не generated-столбцом.");
            // The pending index must exist on tokens and be both valid and ready.
            if((await Scalar("select exists(select 1 from pg_index where indexrelid=to_regclass('search_engine_blob.search_engine_blob_tokens_text_pending')\n  and indrelid='search_engine_blob.tokens'::regclass and indisvalid and indisready)"))!=true)throw Mismatch(version,"Отсутствует или не готов обязательный индекс search_engine_blob_tokens_text_pending. Примените миграцию схемы.");
            if((await Scalar("select exists(select 1 from pg_trigger t join pg_proc p on p.oid=t.tgfoid join pg_namespace n on n.oid=p.pronamespace\n  where t.tgrelid='search_engine_blob.tokens'::regclass and t.tgname='pgblob_shared_token_revision'\n  and t.tgenabled in ('O','A') and t.tgtype=16 and t.tgoldtable='old_token_values'\n  and n.nspname='search_engine_blob' and p.proname='invalidate_shared_sort_windows' and not t.tgisinternal)"))!=true)throw Mismatch(version,"Отсутствует или отключён обязательный триггер pgblob_shared_token_revision. Упрощённый режим не допускается.");
            await using(var verify=Command("select version from search_engine_blob.format"))
            {
                // Re-reads the table, so a migration script that left format unchanged fails here.
                var actual=await verify.ExecuteScalarAsync(ct);if(!(actual is int typed&&typed==CurrentVersion))throw Mismatch(version,"Миграция не установила требуемую версию схемы.");
            }
            // The commit comes only after every check passes; otherwise disposing the uncommitted
            // transaction rolls back creation and migrations.
            options.FaultPoint?.Invoke("schema-before-commit");await tx.CommitAsync(ct);
        }
        finally{if(tx is not null)await tx.DisposeAsync();}
    }

    internal static PgBlobSchemaMismatchException Mismatch(int? actual,string reason)=>new(actual,CurrentVersion,reason);
}
