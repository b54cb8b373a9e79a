-- Stand-in for the WebDKS SQL Server databases: their objects as PostgreSQL objects, each in the plainest
-- form that its callers in 003_WebDKS/src imply. Each database is a schema (DKS -> dks, master; the maps'
-- mcub later); the stand-in's own objects (logins, T-SQL built-ins) are in public. No rows: tests and tries
-- insert them. run.sh loads this file at every start, so each statement must be re-runnable.
-- Procedures (Tsql.cs, Call): a T-SQL procedure is a PostgreSQL procedure (its OUTPUT parameters INOUT)
-- or a function (its rows are the result set); cursors it opens are further result sets, in order of their
-- names. Parameters are named as in T-SQL without '@' (@varKScTASKCODE -> varKScTASKCODE).

create schema if not exists dks;
create schema if not exists master;

-- SQL logins of the server (LOGIN7 checks them)
create table if not exists sys_logins (name varchar(128) primary key, password varchar(128) not null);

-- T-SQL built-ins
create or replace function getdate() returns timestamp language sql stable as 'select localtimestamp';
create or replace function suser_sname() returns varchar language sql stable as $$select current_setting('webdks.login', true)$$;
create or replace function suser_sid(login varchar default null) returns bytea language sql stable
    as $$select decode(md5(lower(coalesce(login, suser_sname()))), 'hex')$$;
-- object_id('tempdb..#x'), object_id('dbo.x'): the table's oid or null
create or replace function object_id(name varchar) returns int language sql stable as $$
    select to_regclass(case when n like '#%' then 'pg_temp.' || quote_ident(n) else quote_ident(n) end)::oid::int
    from (select lower(regexp_replace(replace(replace(name, '[', ''), ']', ''), '^.*\.', '')) n) x$$;
-- bit columns take 0 and 1 as in T-SQL (int to boolean on assignment)
update pg_cast set castcontext = 'a' where castsource = 'integer'::regtype and casttarget = 'boolean'::regtype;
create or replace function bit_eq(boolean, integer) returns boolean language sql immutable as 'select $1 = ($2 <> 0)';
create or replace function bit_ne(boolean, integer) returns boolean language sql immutable as 'select $1 <> ($2 <> 0)';
-- string + string; bit = 0/1
do $$begin
    if not exists (select 1 from pg_operator where oprname = '+' and oprleft = 'text'::regtype and oprright = 'text'::regtype) then
        create operator + (leftarg = text, rightarg = text, function = textcat);
    end if;
    if not exists (select 1 from pg_operator where oprname = '=' and oprleft = 'boolean'::regtype and oprright = 'integer'::regtype) then
        create operator = (leftarg = boolean, rightarg = integer, function = bit_eq);
        create operator <> (leftarg = boolean, rightarg = integer, function = bit_ne);
    end if;
end$$;

-- master: LoginManager.CheckRegistration. This server holds no registration key: the key procedures
-- answer with no row, whatever the database, and nothing may change that.
create or replace function master.xp_smeta_getkey(dbname varchar, lFlag smallint, cHID varchar, cKey varchar, cSignature varchar)
    returns table ("Key" varchar) language sql as 'select null::varchar where false';
create or replace function master.xp_smeta_userinfo(dbname varchar) returns table (info varchar) language sql as 'select null::varchar where false';
create or replace function master.xp_smeta_getconfig(dbname varchar) returns table (config varchar) language sql as 'select null::varchar where false';

-- DKS: LoginManager.Login, X_CHANGE_USER_TASK @varKScTASKCODE: the login's current task (OUTPUTS, KADRY)
create table if not exists dks.user_tasks (login varchar(128) primary key, code_task varchar(50) not null);
create or replace procedure dks.x_change_user_task(varKScTASKCODE varchar) language sql as $$
    insert into dks.user_tasks values (suser_sname(), varKScTASKCODE) on conflict (login) do update set code_task = excluded.code_task$$;
create or replace view dks.user_task_info as select code_task from dks.user_tasks where login = suser_sname();

-- LoginManager.GetDataBaseVersion: declare @vc varchar(8000) exec [DKS]..RA_GET_VERSION @vc output select @vc
create table if not exists dks.ra_version (version varchar(50) not null);
create or replace procedure dks.ra_get_version(inout vc varchar) language sql as 'select max(version) from dks.ra_version';

-- UserID.UserAccount: the login's own department (db_users) and its account
create table if not exists dks.db_users (login varchar(128) primary key, uid int, dep_link int);
create table if not exists dks.dictionary_department (link int primary key, main_link int, name varchar(255));
create table if not exists dks.dictionary_accounts (link int primary key, code varchar(50));
create or replace function dks.getowndeplink() returns int language sql stable as 'select dep_link from dks.db_users where login = suser_sname()';

-- Objects of the DKS database that every page reads: s_objects (object and class codes), s_navigator
-- (navigator nodes pointing at objects), the objects' properties get_val(object code, field, user):
-- with user 0 the current login's own value comes first (a user's override), with null only the
-- system value. Page sections add their columns with alter table ... add column if not exists.
create table if not exists dks.s_objects (link int primary key, code varchar(255) unique, link_class int, name varchar(255));
create table if not exists dks.s_navigator (link int primary key, parent int, object int, name varchar(255));
create table if not exists dks.s_object_values (object varchar(255) not null, field varchar(255) not null, value text,
    login varchar(128));
create or replace function dks.get_val(obj varchar, field varchar, usr int) returns text language sql stable as $$
    select value from dks.s_object_values v
    where upper(v.object) = upper(obj) and upper(v.field) = upper(get_val.field)
      and (v.login is null or (usr is not null and v.login = suser_sname()))
    order by v.login is null limit 1$$;
create or replace function dks.obj_id(code varchar) returns int language sql stable as
    'select link from dks.s_objects where upper(s_objects.code) = upper(obj_id.code)';
