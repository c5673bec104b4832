-- PgBlob schema, version 9. Every table keyed by index_id goes with its index (on delete cascade).
create schema search_engine_blob;

create table search_engine_blob.format(version integer not null);

create table search_engine_blob.schema_migrations(
  version integer primary key,
  applied_at timestamptz not null default clock_timestamp(),
  description text not null);

create table search_engine_blob.indexes(
  id bigint generated always as identity primary key,
  name text not null unique,
  fields text[] not null default '{}',
  revision bigint not null default 0,
  generation bigint not null default 0,
  document_epoch bigint not null default 0,
  next_doc integer not null default 1,
  next_token integer not null default 1,
  partition_size integer not null,
  visibility_floor bigint not null default 0,
  terms_ready boolean not null default false,
  acl_revision bigint not null default 0,
  access_ready boolean not null default false,
  shared_token_revision bigint not null default 0);

create table search_engine_blob.tokens(
  index_id bigint not null references search_engine_blob.indexes(id) on delete cascade,
  id integer not null,
  field integer not null,
  value_id bigint not null,
  string_value text,
  number_value bigint,
  decimal_value numeric,
  date_value timestamp,
  guid_value uuid,
  text_value text,
  terms text[] not null default '{}',
  text_search tsvector,
  text_search_version integer not null default 0,
  primary key(index_id,id));
create index on search_engine_blob.tokens(index_id,field,value_id);
create index search_engine_blob_tokens_text_pending on search_engine_blob.tokens(index_id,id)
  where text_value is not null and text_search_version<1;

create table search_engine_blob.documents(
  index_id bigint not null references search_engine_blob.indexes(id) on delete cascade,
  id integer not null,
  uid uuid not null,
  updated timestamp not null,
  holders uuid[] not null,
  bindings bytea not null,
  has_parts boolean not null default false,
  primary key(index_id,id),
  unique(index_id,uid));

create table search_engine_blob.document_parts(
  index_id bigint not null references search_engine_blob.indexes(id) on delete cascade,
  id integer not null,
  field integer not null,
  part integer not null,
  payload bytea not null,
  primary key(index_id,id,field,part));

create table search_engine_blob.pending(
  index_id bigint not null references search_engine_blob.indexes(id) on delete cascade,
  id integer not null,
  bindings bytea not null,
  estimated_bytes bigint not null,
  primary key(index_id,id));

create table search_engine_blob.blocks(
  index_id bigint not null references search_engine_blob.indexes(id) on delete cascade,
  field integer not null,
  partition integer not null,
  chunk integer not null,
  version bigint not null,
  min_token integer not null,
  max_token integer not null,
  min_doc integer not null,
  max_doc integer not null,
  payload bytea not null,
  primary key(index_id,field,partition,chunk));

create table search_engine_blob.holders(
  index_id bigint not null references search_engine_blob.indexes(id) on delete cascade,
  id integer generated always as identity,
  uid uuid not null,
  primary key(index_id,id),
  unique(index_id,uid));

create table search_engine_blob.visibility_changes(
  index_id bigint not null references search_engine_blob.indexes(id) on delete cascade,
  id integer not null,
  revision bigint not null,
  acl_revision bigint not null,
  holders uuid[] not null,
  primary key(index_id,id));

create table search_engine_blob.terms(
  index_id bigint not null references search_engine_blob.indexes(id) on delete cascade,
  field integer not null,
  term text not null,
  token integer not null,
  primary key(index_id,field,term,token));
create index on search_engine_blob.terms(index_id,token);

create table search_engine_blob.field_revisions(
  index_id bigint not null references search_engine_blob.indexes(id) on delete cascade,
  field integer not null,
  revision bigint not null,
  primary key(index_id,field));

create table search_engine_blob.access_blocks(
  index_id bigint not null references search_engine_blob.indexes(id) on delete cascade,
  holder uuid not null,
  partition integer not null,
  version bigint not null,
  payload bytea not null,
  primary key(index_id,holder,partition));

create table search_engine_blob.access_pending(
  index_id bigint not null references search_engine_blob.indexes(id) on delete cascade,
  id integer not null,
  old_holders uuid[] not null,
  holders uuid[] not null,
  estimated_bytes bigint not null,
  primary key(index_id,id));

create table search_engine_blob.statistics(
  singleton boolean primary key check(singleton),
  updated_at timestamptz not null,
  producers jsonb not null);

-- last_seen is the later of the two times a document was returned by a page or by a count.
create table search_engine_blob.document_demand(
  index_id bigint not null references search_engine_blob.indexes(id) on delete cascade,
  uid uuid not null,
  page_seen timestamptz not null,
  count_seen timestamptz not null,
  last_seen timestamptz generated always as (greatest(page_seen,count_seen)) stored,
  primary key(index_id,uid));

-- A changed token value can reorder documents that did not change themselves, so sort windows
-- built before the change (revision at or below the current one) are rebuilt, not repaired.
create function search_engine_blob.invalidate_shared_sort_windows() returns trigger language plpgsql as $$
begin
  update search_engine_blob.indexes i set shared_token_revision=greatest(i.shared_token_revision,i.revision+1)
  where i.id in (select distinct index_id from old_token_values);
  return null;
end
$$;
create trigger pgblob_shared_token_revision after update on search_engine_blob.tokens
  referencing old table as old_token_values for each statement
  execute function search_engine_blob.invalidate_shared_sort_windows();

insert into search_engine_blob.format(version) values(9);
insert into search_engine_blob.schema_migrations(version,description) values(9,'PgBlob schema created at version 9');
