-- The service's database: the tables and the stored procedures that WebServerFarmWatchSvc calls, written for
-- PostgreSQL (behind the SQL Server stand-in, stubs/SqlServer, a procedure call runs the function of that name).

-- the servers to watch (SERVERNAMETBL)
create table if not exists TargetServer (ServerName text primary key, UserName text not null default '', Password text not null default '', DoDBWatch boolean not null default false);

-- what each server had at its last dump
create table if not exists gacdump (servername text not null, fullgacname text not null);
create table if not exists dbdump (servername text not null, dbname text not null);
create table if not exists certdump (servername text not null, path text not null);
create table if not exists contentdump (servername text not null, dirPath text not null);

-- what changed on each server since (cleared by Accept Changes)
create table if not exists gacchanges (servername text not null, fullgacname text not null);
create table if not exists dbchanges (servername text not null, dbname text not null);
create table if not exists certchanges (servername text not null, path text not null);
create table if not exists regkeychanges (servername text not null, path text not null);
create table if not exists ContentChanges (servername text not null, operationtype text not null, description text, operation text, path text not null, pathtype text);
create table if not exists configchanges (servername text not null, changetype text not null, xmlblob text not null, changedate timestamp not null default now());

-- the results of Compare Servers
create table if not exists servercompare (comparetype text not null, sourceserver text not null, destserver text not null, path text not null, message text not null);
create table if not exists configcompare (sourceservername text not null, destservername text not null, changetype text not null, xmlblob text not null, comparedate timestamp not null default now());

create or replace function GetServers() returns table (ServerName text, UserName text, Password text, DoDBWatch boolean)
language sql as $$ select ServerName, UserName, Password, DoDBWatch from TargetServer order by ServerName $$;

-- an <output> document; a response's blob comes with each ' doubled
create or replace function OutputDocument(xmlblob text, quotesdoubled boolean) returns xml
language sql as $$
  select xmlparse(document regexp_replace(case when quotesdoubled then replace(xmlblob, '''''', '''') else xmlblob end, '^\s*<\?xml[^>]*\?>', ''))
$$;

-- the values of one attribute of every <object> of an <output> document
create or replace function OutputPaths(xmlblob text, attribute text, quotesdoubled boolean) returns setof text
language sql as $$ select unnest(xpath('//object/@' || attribute, OutputDocument(xmlblob, quotesdoubled)))::text $$;

-- a dump replaces that server's earlier one; changes are appended, each path once
create or replace function ReplaceDump(tablename text, servername text, paths text[]) returns void language plpgsql as $$
begin
  execute format('delete from %I where servername = $1', tablename) using servername;
  execute format('insert into %I select $1, unnest($2)', tablename) using servername, paths;
end $$;

create or replace function AppendChanges(tablename text, columnname text, servername text, paths text[]) returns void language plpgsql as $$
begin
  execute format('insert into %1$I select distinct $1, p from unnest($2) p where not exists (select 1 from %1$I c where c.servername = $1 and c.%2$I = p)',
    tablename, columnname) using servername, paths;
end $$;

create or replace function AddGACDump(servername text, xmlblob text) returns void
language sql as $$ select ReplaceDump('gacdump', servername, array(select OutputPaths(xmlblob, 'path', true))) $$;
create or replace function AddDBDump(servername text, xmlblob text) returns void
language sql as $$ select ReplaceDump('dbdump', servername, array(select OutputPaths(xmlblob, 'path', true))) $$;
create or replace function AddCertDump(servername text, xmlblob text) returns void
language sql as $$ select ReplaceDump('certdump', servername, array(select OutputPaths(xmlblob, 'path', true))) $$;
create or replace function AddContentDump(servername text, xmlblob text) returns void
language sql as $$ select ReplaceDump('contentdump', servername, array(select OutputPaths(xmlblob, 'dirPath', false))) $$;

create or replace function AppendGacChanges(servername text, xmlblob text) returns void
language sql as $$ select AppendChanges('gacchanges', 'fullgacname', servername, array(select OutputPaths(xmlblob, 'path', true))) $$;
create or replace function AddDbChanges(servername text, xmlblob text) returns void
language sql as $$ select AppendChanges('dbchanges', 'dbname', servername, array(select OutputPaths(xmlblob, 'path', true))) $$;
create or replace function AddCertChanges(servername text, xmlblob text) returns void
language sql as $$ select AppendChanges('certchanges', 'path', servername, array(select OutputPaths(xmlblob, 'path', true))) $$;
create or replace function AppendRegKeyChanges(servername text, xmlblob text) returns void
language sql as $$ select AppendChanges('regkeychanges', 'path', servername, array(select OutputPaths(xmlblob, 'path', true))) $$;

create or replace function DeleteChanges(servername text) returns void language plpgsql as $$
declare tablename text;
begin
  foreach tablename in array array['gacchanges', 'dbchanges', 'certchanges', 'regkeychanges', 'contentchanges', 'configchanges'] loop
    execute format('delete from %I where servername = $1', tablename) using servername;
  end loop;
end $$;

-- a compare's <output type="..."><object path="..." message="ONLY_ON_SOURCE|ONLY_ON_DEST"/></output> replaces the pair's last one
create or replace function StoreCompare(comparetype text, xmlblob text, sourceserver text, destserver text) returns void language plpgsql as $$
declare doc xml := OutputDocument(xmlblob, true);
begin
  delete from servercompare c where c.comparetype = StoreCompare.comparetype and c.sourceserver = StoreCompare.sourceserver and c.destserver = StoreCompare.destserver;
  insert into servercompare select StoreCompare.comparetype, StoreCompare.sourceserver, StoreCompare.destserver,
    (xpath('/object/@path', o))[1]::text, (xpath('/object/@message', o))[1]::text from unnest(xpath('//object', doc)) o;
end $$;

create or replace function spContentCompare(xmlblob text, sourceserver text, destserver text) returns void
language sql as $$ select StoreCompare('contentcompare', xmlblob, sourceserver, destserver) $$;
create or replace function spGACCompare(xmlblob text, sourceserver text, destserver text) returns void
language sql as $$ select StoreCompare('gaccompare', xmlblob, sourceserver, destserver) $$;
create or replace function spDBCompare(xmlblob text, sourceserver text, destserver text) returns void
language sql as $$ select StoreCompare('DBcompare', xmlblob, sourceserver, destserver) $$;
create or replace function spCertCompare(xmlblob text, sourceserver text, destserver text) returns void
language sql as $$ select StoreCompare('certcompare', xmlblob, sourceserver, destserver) $$;

create or replace function AddConfigCompare(sourceservername text, destservername text, changetype text, xmlblob text) returns void
language sql as $$ insert into configcompare (sourceservername, destservername, changetype, xmlblob) values (sourceservername, destservername, changetype, replace(xmlblob, '''''', '''')) $$;

create or replace function AddConfigChanges(servername text, changetype text, xmlblob text) returns void
language sql as $$ insert into configchanges (servername, changetype, xmlblob) values (servername, changetype, replace(xmlblob, '''''', '''')) $$;

-- Web Deploy manifests: <MSDeploy.provider><provider path="..."/>...</MSDeploy.provider>
create or replace function ManifestOf(provider text, paths text[]) returns xml language sql as $$
  select ('<MSDeploy.' || provider || '>' || coalesce(string_agg(regexp_replace(xmlelement(name x, xmlattributes(p as path))::text,
    '^<x ', '<' || provider || ' '), ''), '') || '</MSDeploy.' || provider || '>')::xml from unnest(paths) p
$$;

-- what the source has and the destination lacks
create or replace function GACCompareManifest(sourceservername text, destservername text) returns xml language sql as $$
  select ManifestOf('gacAssembly', array(select s.fullgacname from gacdump s where s.servername = sourceservername
    and not exists (select 1 from gacdump d where d.servername = destservername and d.fullgacname = s.fullgacname) order by 1))
$$;
create or replace function CertCompareManifest(sourceservername text, destservername text) returns xml language sql as $$
  select ManifestOf('cert', array(select s.path from certdump s where s.servername = sourceservername
    and not exists (select 1 from certdump d where d.servername = destservername and d.path = s.path) order by 1))
$$;
create or replace function DBCompareManifest(sourceservername text, destservername text) returns xml language sql as $$
  select ManifestOf('dbFullSql', array(select s.dbname from dbdump s where s.servername = sourceservername
    and not exists (select 1 from dbdump d where d.servername = destservername and d.dbname = s.dbname) order by 1))
$$;

-- what changed on that server
create or replace function GACChangeManifest(servername text) returns xml language sql as $$
  select ManifestOf('gacAssembly', array(select c.fullgacname from gacchanges c where c.servername = GACChangeManifest.servername order by 1))
$$;
create or replace function CertChangeManifest(servername text) returns xml language sql as $$
  select ManifestOf('cert', array(select c.path from certchanges c where c.servername = CertChangeManifest.servername order by 1))
$$;
create or replace function DBChangeManifest(servername text) returns xml language sql as $$
  select ManifestOf('dbFullSql', array(select c.dbname from dbchanges c where c.servername = DBChangeManifest.servername order by 1))
$$;
