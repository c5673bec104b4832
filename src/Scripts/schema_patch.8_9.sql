-- PgBlob schema 8 -> 9: text_search becomes a plain column that writes fill (number lexemes included),
-- text_search_version marks the tokens still to convert, and shared token changes invalidate sort windows.
alter table search_engine_blob.tokens add column if not exists text_search tsvector;
alter table search_engine_blob.tokens alter column text_search drop expression if exists;
alter table search_engine_blob.tokens add column if not exists text_search_version integer not null default 0;
create index if not exists search_engine_blob_tokens_text_pending on search_engine_blob.tokens(index_id,id)
  where text_value is not null and text_search_version<1;

create or replace function search_engine_blob.invalidate_shared_sort_windows() returns trigger language plpgsql as $$
begin
  update search_engine_blob.indexes i set shared_token_revision=greatest(i.shared_token_revision,i.revision+1)
  where i.id in (select distinct index_id from old_token_values);
  return null;
end
$$;
drop trigger if exists pgblob_shared_token_revision on search_engine_blob.tokens;
create trigger pgblob_shared_token_revision after update on search_engine_blob.tokens
  referencing old table as old_token_values for each statement
  execute function search_engine_blob.invalidate_shared_sort_windows();

update search_engine_blob.format set version=9;
insert into search_engine_blob.schema_migrations(version,description) values(9,'PgBlob schema migrated from version 8')
  on conflict(version) do nothing;
