-- Stand-in for the WebDKS SQL Server databases: their objects as PostgreSQL objects, each in the plainest
-- form that its callers in WebDKS/src imply. Each database is a schema (DKS -> dks, master; the maps'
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

-- ProcessDocumentList (DocumentList, Toolbar), EditTree (DocumentTree)
-- obj <code or link>: the object's row (ObjectProperties)
create or replace function dks.obj(id varchar) returns table (link int, code varchar, name varchar, link_class int) language sql stable as
    'select link, code, name, link_class from dks.s_objects where upper(code) = upper(trim(id)) or link::text = trim(id)';
-- fields of an object (list columns, toolbar buttons) are objects whose link_up is the object
alter table dks.s_objects add column if not exists link_up int;
-- varchar & int as in T-SQL (implicit conversion): VISIBLE&1 = 1 over get_val values
create or replace function text_band(text, integer) returns integer language sql immutable as $$select coalesce(nullif(trim($1), ''), '0')::int & $2$$;
do $$begin
    if not exists (select 1 from pg_operator where oprname = '&' and oprleft = 'text'::regtype and oprright = 'integer'::regtype) then
        create operator & (leftarg = text, rightarg = integer, function = text_band);
    end if;
end$$;
-- WEB_GET_DOC_FIELD_COLUMNS: the object's fields (@cClass: of that class only), one row each: obj_code, class_name and
-- the properties of @prop_list (get_val with the user's overrides), filtered by @cWhere, in field order
create or replace function dks.web_get_doc_field_columns(obj_code varchar, prop_list varchar, cClass varchar default '',
    cWhere varchar default '', lsf varchar default null) returns refcursor language plpgsql as $$
declare c refcursor := 'fields'; cols text := ''; p text;
begin
    foreach p in array string_to_array(prop_list, ',') loop
        p := lower(trim(p));
        if p <> '' then cols := cols || format(', dks.get_val(f.code, %L, 0) as %I', upper(p), p); end if;
    end loop;
    open c for execute format('select x.* from dks.s_objects o join dks.s_objects f on f.link_up = o.link left join dks.s_objects k on k.link = f.link_class,'
        || ' lateral (select f.code as obj_code, k.code as class_name%s) x where upper(o.code) = upper(%L) and (%L = '''' or upper(k.code) = upper(%L)) and (%s) order by f.link',
        cols, obj_code, coalesce(cClass, ''), cClass, coalesce(nullif(trim(cWhere), ''), 'true'));
    return c;
end$$;
-- reports: forms, their tables, saved (filled) forms of organisations; del = 1 - removed
create table if not exists dks.report_forms (link_form int primary key, code varchar(50), name varchar(255));
create table if not exists dks.report_tables (link_table int primary key, link_form int, name varchar(255), val_type int);
create table if not exists dks.report_saved_forms (link_saved_form int primary key, link_form int, link_organization int,
    isro int not null default 0, del int not null default 0);
-- WEB_REMOVE_DOC @Object, @Links: removes the saved forms 'a,b,...' of the list
create or replace procedure dks.web_remove_doc(Object int, Links varchar) language sql as
    $$update dks.report_saved_forms set del = 1 where link_saved_form::text = any(string_to_array(replace(Links, ' ', ''), ','))$$;
-- totals: what was totalled (saved form, table, mask); RI_REPORT_FORMULA_CALCULATE_ITOG - the tables @cTables (all the
-- form's tables if empty), result 0 or -1 (no such saved form); RO_CALC_ITOG - #Masks (LT, Mask) for each #LSF
create table if not exists dks.report_itog (link_saved_form int, link_table int, mask varchar(50), calc_date timestamp);
create or replace function dks.ri_report_formula_calculate_itog(LSF varchar, cTables varchar, isWeb int) returns table (result int) language plpgsql as $$
begin
    if not exists (select 1 from dks.report_saved_forms s where s.link_saved_form::text = trim(LSF) and s.del = 0) then
        return query select -1;
        return;
    end if;
    insert into dks.report_itog select s.link_saved_form, t.link_table, null, localtimestamp
    from dks.report_saved_forms s join dks.report_tables t on t.link_form = s.link_form
    where s.link_saved_form::text = trim(LSF) and (trim(cTables) = '' or t.link_table::text = any(string_to_array(replace(cTables, ' ', ''), ',')));
    return query select 0;
end$$;
create or replace procedure dks.ro_calc_itog(masks varchar, lsfs varchar) language plpgsql as $$
begin
    execute format('insert into dks.report_itog select l.lsf, m.lt, m.mask, localtimestamp from %I l, %I m', lower(lsfs), lower(masks));
end$$;
-- service module of the report tree: clears the totals of the saved form's tables @cTables (all if empty)
create or replace procedure dks.ro_clear_itog(LSF int, cTables varchar) language sql as
    $$delete from dks.report_itog where link_saved_form = LSF and (trim(cTables) = '' or link_table::text = any(string_to_array(replace(cTables, ' ', ''), ',')))$$;
-- types of control relations (KS) of a saved form's form: checked|NAME|link
create table if not exists dks.ro_ks_types (link int primary key, link_form int, name varchar(255), checked int not null default 1);
create or replace function dks.ro_select_ks_inside(varKSiLSF varchar) returns table (checked int, name varchar, link int) language sql stable as
    $$select k.checked, k.name, k.link from dks.ro_ks_types k join dks.report_saved_forms s on s.link_form = k.link_form
    where s.link_saved_form::text = trim(varKSiLSF) order by k.link$$;
-- print options of a saved form's form: the saved form, then its options (CODE, NAME, VALUE)
create table if not exists dks.report_print_options (link_form int, code varchar(50), name varchar(254), value varchar(254));
create or replace function dks.web_print_options(varKSiLSF varchar) returns refcursor language plpgsql as $$
declare a refcursor := 'print_a'; b refcursor := 'print_b';
begin
    open a for select s.link_saved_form, f.code, f.name from dks.report_saved_forms s join dks.report_forms f on f.link_form = s.link_form
        where s.link_saved_form::text = trim(varKSiLSF);
    open b for select o.code, o.name, o.value from dks.report_print_options o join dks.report_saved_forms s on s.link_form = o.link_form
        where s.link_saved_form::text = trim(varKSiLSF) order by o.code;
    return a;
end$$;
-- report tree: organisations (departments by main_link), the root - the saved form's organisation (all top ones without @LSF);
-- tables of the saved form's form
create or replace function dks.ro_web_org_tree(nLink varchar, LSF varchar default null)
    returns table (link int, name varchar, image_id varchar, haschildren int, checked int) language sql stable as $$
    select d.link, d.name, '0'::varchar, (select count(*) from dks.dictionary_department c where c.main_link = d.link)::int, 1
    from dks.dictionary_department d
    where case when nLink <> '0' then d.main_link::text = nLink
        when coalesce(LSF, '') <> '' then d.link = (select link_organization from dks.report_saved_forms where link_saved_form::text = LSF)
        else d.main_link is null end
    order by d.name$$;
create or replace function dks.ro_web_form_tables(nLink varchar, LSF varchar default null)
    returns table (link int, name varchar, image_id varchar, haschildren int) language sql stable as $$
    select t.link_table, t.name, '0'::varchar, 0 from dks.report_tables t join dks.report_saved_forms s on s.link_form = t.link_form
    where nLink = '0' and s.link_saved_form::text = LSF order by t.link_table$$;
-- form hints: shown unless the user closed them with "don't show" (RO_WEB_HINT_USER); @varKSiShow = 1 - always
create table if not exists dks.ro_web_hints (link_form int, text text);
create table if not exists dks.ro_web_hint_users (link_form int, login varchar(128));
create or replace function dks.ro_web_hint(varKSiLSF bigint, varKSiShow int) returns table (text text) language sql stable as $$
    select h.text from dks.ro_web_hints h join dks.report_saved_forms s on s.link_form = h.link_form where s.link_saved_form = varKSiLSF
    and (varKSiShow = 1 or not exists (select 1 from dks.ro_web_hint_users u where u.link_form = h.link_form and u.login = suser_sname()))$$;
create or replace procedure dks.ro_web_hint_user(varKSiLSF bigint) language sql as
    $$insert into dks.ro_web_hint_users select link_form, suser_sname() from dks.report_saved_forms where link_saved_form = varKSiLSF$$;
-- saved forms of the user's organisation and its subordinates (rights: 3 - its own, 1 - read only); by an organisation node:
-- the node, then its forms
create or replace view dks.web_saved_forms as
    with recursive deps as (select link from dks.dictionary_department where link = dks.getowndeplink()
        union select d.link from dks.dictionary_department d join deps on d.main_link = deps.link)
    select 0 as checked, s.link_saved_form as link, f.name, d.name as org, s.link_organization, s.isro,
        case when s.link_organization = dks.getowndeplink() then 3 else 1 end as accessrights
    from dks.report_saved_forms s join dks.report_forms f on f.link_form = s.link_form join dks.dictionary_department d on d.link = s.link_organization
    where s.del = 0 and s.link_organization in (select link from deps);
create or replace function dks.ro_web_saved_forms(nLink varchar) returns refcursor language plpgsql as $$
declare a refcursor := 'forms_a'; b refcursor := 'forms_b';
begin
    open a for select link, name from dks.dictionary_department where link::text = trim(nLink);
    open b for select * from dks.web_saved_forms where link_organization::text = trim(nLink) order by link;
    return a;
end$$;

-- Navigator, DocTypeChooser, Proxy, DictionaryChooser; FormNews, Message, Calendar
-- navigator: node image code (FOLDER, REPORT, 1..16), tag: the key a special node gives instead of its link
-- (WEB_RRO_DICT_EXPORT, REPORT_SVOD_STATIC); a login sees the nodes granted to it (s_navigator_users).
-- web_navigator @link (-1: the root nodes), @version: one xml row <navigator><node link name image children/></navigator>
-- of the node's children, for XML/web_navigator.xsl
alter table dks.s_navigator add column if not exists image varchar(50);
alter table dks.s_navigator add column if not exists tag varchar(255);
create table if not exists dks.s_navigator_users (link int, login varchar(128));
create or replace function dks.web_navigator(link int, version varchar) returns table (x xml) language sql stable as $$
    select xmlelement(name navigator, xmlagg(xmlelement(name node, xmlattributes(coalesce(n.tag, n.link::text) as link, n.name, n.image,
        exists (select 1 from dks.s_navigator c where c.parent = n.link) as children)) order by n.link))
    from dks.s_navigator n where coalesce(n.parent, -1) = web_navigator.link
    and exists (select 1 from dks.s_navigator_users u where u.link = n.link and u.login = suser_sname())$$;
-- the login's view period (RN_GET_VIEW_PERIOD @iYear out, @iPeriod out: 0 year, 1-4 quarter, 5-16 month, @bAllPeriod out)
create table if not exists dks.user_view_period (login varchar(128) primary key, yr int, period int, all_periods boolean);
create or replace procedure dks.rn_get_view_period(inout iYear int, inout iPeriod int, inout bAllPeriod boolean) language plpgsql as
    'begin select yr, period, all_periods into iYear, iPeriod, bAllPeriod from dks.user_view_period where login = suser_sname(); end';
-- RRO dictionary (RT_EXPORT_RRO_ALL 'yyyymmdd'): one text line "code;name" per entry in force on the date
create table if not exists dks.rro_dictionary (code varchar(50) primary key, name varchar(255), date_beg date, date_end date);
create or replace function dks.rt_export_rro_all(dDate varchar) returns table (line text) language sql stable as $$
    select code || ';' || name from dks.rro_dictionary where coalesce(date_beg, '19000101') <= dDate::date
    and coalesce(date_end, '99991231') >= dDate::date order by code$$;
-- news (list REPORT_NEWS_1) and reports due (list REPORT_MUST): their SELECT_RECORDS_METHOD_SQL is exec of these; each
-- gives the list's info (TAB_NAME), then its rows
create table if not exists dks.web_news (link int primary key, date_news date, title varchar(255), body text, add_file varchar(255));
create or replace function dks.web_news_list() returns refcursor language plpgsql as $$
declare a refcursor := 'news_a'; b refcursor := 'news_b';
begin
    open a for select 'Новости'::varchar as "TAB_NAME";
    open b for select link, date_news, title, body, add_file from dks.web_news order by date_news desc, link;
    return a;
end$$;
create table if not exists dks.report_must (link int primary key, obj varchar(50), nodelink int, code_form varchar(50), name_form varchar(255),
    nm varchar(255), budg varchar(255), task varchar(255), stage varchar(100), date_end timestamp, isro int not null default 0);
create or replace function dks.web_report_must() returns refcursor language plpgsql as $$
declare a refcursor := 'must_a'; b refcursor := 'must_b';
begin
    open a for select 'Отчеты к сдаче'::varchar as "TAB_NAME";
    open b for select 'Открыть'::varchar as hyperlink, obj, link, nodelink, code_form, name_form, nm, budg, task, stage, date_end, isro
        from dks.report_must order by date_end, link;
    return a;
end$$;
-- control protocol of documents (RO_WEB_CHECK_KS: the documents in the #table @varKStableName, column titles in @cText)
create table if not exists dks.ks_protocol (doc_link int, cdoc varchar(255), res varchar(2000));
create or replace procedure dks.ro_web_check_ks(varKStableName varchar, varDocCode varchar, inout cText varchar,
    varKScSelectKS varchar default null) language plpgsql as $$
declare c refcursor := 'check_ks';
begin
    open c for execute format('select p.doc_link, p.cdoc, p.res from %I t join dks.ks_protocol p on p.doc_link = t.link order by p.doc_link, p.res',
        varKStableName);
    cText := 'Ссылка&Документ&Результат контроля';
end$$;

-- EditReport (report editor: Document, Report, WebTab), FormSave
-- the tables of a form as the editor's tabs: table_type 0/1 grid, 2 controls (the form's head), 3 tree of organisations
alter table dks.report_tables add column if not exists table_type int not null default 1;
alter table dks.report_tables add column if not exists alias varchar(50);
-- data of saved forms: the head (one row, the controls' fields) and the rows of the grid tables; skeleton rows of a table
create table if not exists dks.report_saved_head (link_saved_form int primary key, name varchar(255), note varchar(255),
    is_final int, kind varchar(50), doc_date varchar(8), hidden_code varchar(50));
create table if not exists dks.report_saved_rows (link_saved_form int, link_table int, row_no int, code varchar(50), name varchar(255),
    col1 varchar(255), col2 numeric(18,2), col3 numeric(18,2));
create table if not exists dks.report_table_skelet (link_table int, row_no int, code varchar(50), name varchar(255));
-- organisations of a saved form: its organisation and the subordinate ones (dictionary_department.main_link)
create or replace function dks.report_orgs(lsf bigint) returns table (link int, parent int, name varchar) language sql stable as $$
    with recursive o as (select d.link, 0 as parent, d.name from dks.dictionary_department d
        join dks.report_saved_forms s on s.link_organization = d.link where s.link_saved_form = $1
        union all select d.link, o.link, d.name from dks.dictionary_department d join o on d.main_link = o.link)
    select * from o$$;
-- DOC_EDIT: the tabs (TABLE_TYPE, TAB_NAME, LINK_TABLE, ALIAS) of the saved form's form (for a link that is no saved form:
-- of the form whose code is the object's), the chosen table @iNodeTag (all if 0) and the others than grids; then a result
-- set for each tab (the head's LINK_TABLE is 0: its controls are the object's fields). @iCode: object link (@bNavLink=0) or navigator link
create or replace function dks.doc_edit(iCode int, biLink bigint, iNodeTag int, bNavLink int default 1, bIsHeader varchar default null,
    bDeleteEmptyRows int default null, cParam varchar default null) returns void language plpgsql as $$
declare f int; t record; c refcursor; i int := 0;
begin
    if bNavLink <> 0 then iCode := (select object from dks.s_navigator where link = iCode); end if;
    if to_regclass('pg_temp."#print_options"') is not null then perform dks.doc_print(iCode, biLink); return; end if;
    f := coalesce((select link_form from dks.report_saved_forms where link_saved_form = biLink),
        (select r.link_form from dks.report_forms r join dks.s_objects o on upper(o.code) = upper(r.code) where o.link = iCode));
    create temp table if not exists doc_edit_tabs (n int, table_type int, tab_name varchar(255), link_table int, alias varchar(50));
    truncate doc_edit_tabs;
    insert into doc_edit_tabs select row_number() over (order by link_table), table_type, name, link_table, alias from dks.report_tables
        where link_form = f and (iNodeTag in (0, -1000) or link_table = iNodeTag or table_type <> 1);
    c := 'doc_edit_00';
    open c for select table_type, tab_name, case when table_type = 2 then 0 else link_table end as link_table, alias from doc_edit_tabs order by n;
    for t in select * from doc_edit_tabs order by n loop
        i := i + 1;
        c := format('doc_edit_%s', lpad(i::text, 2, '0'));
        if t.table_type = 2 then
            open c for select h.link_saved_form, r.code, h.name, h.note, h.is_final, h.kind, h.doc_date, h.hidden_code from dks.report_saved_head h
                join dks.report_saved_forms s on s.link_saved_form = h.link_saved_form join dks.report_forms r on r.link_form = s.link_form where h.link_saved_form = biLink;
        elsif t.table_type = 3 then
            open c for select o.link, o.parent, o.name, 0 as image_id from dks.report_orgs(biLink) o;
        else
            open c for execute 'select row_no, code, name, col1, col2, col3, false as checked, 0 as upd, 0 as del from dks.report_saved_rows
                where link_saved_form = $1 and link_table = $2 order by row_no' using biLink, t.link_table;
        end if;
    end loop;
end$$;
-- RO_GET_ACCESS_RIGHTS: rights on a document (bit 2 - change) and its status: a read-only saved form (isro) may only be read
create or replace procedure dks.ro_get_access_rights(cObjCode varchar, biLink bigint, inout iRights int, inout cStatus varchar) language plpgsql as $$
begin
    if exists (select 1 from dks.report_saved_forms where link_saved_form = biLink and isro = 1) then
        iRights := 1; cStatus := 'Документ доступен только для чтения';
    else
        iRights := 65535; cStatus := '';
    end if;
end$$;
-- rn_lock_form: the other users who hold the saved form's table; if none, the current login takes it. rn_unlock_form releases it
create table if not exists dks.report_locks (link_saved_form bigint, link_table bigint, login varchar(128), since timestamp);
create or replace function dks.rn_lock_form(LSF bigint, link_table bigint) returns table (login varchar) language sql as $$
    insert into dks.report_locks select $1, $2, suser_sname(), localtimestamp where not exists (select 1 from dks.report_locks l
        where l.link_saved_form = $1 and l.link_table = $2);
    select l.login from dks.report_locks l where l.link_saved_form = $1 and l.link_table = $2 and l.login <> suser_sname()$$;
create or replace procedure dks.rn_unlock_form(LSF bigint, link_table bigint) language sql as
    $$delete from dks.report_locks l where l.link_saved_form = $1 and l.link_table = $2 and l.login = suser_sname()$$;
-- RA_ENUM_LINK_SVOD_BY_LSF: the organisations of a consolidated saved form, by spaces
create or replace procedure dks.ra_enum_link_svod_by_lsf(biLinkSF bigint, inout cLinks varchar) language sql as
    $$select string_agg(link::text, ' ' order by link) from dks.report_orgs(biLinkSF) where parent <> 0$$;
-- RO_WEB_NEWS_OPER: operational news not yet shown to the login (author, date, text); they are shown once
create table if not exists dks.ro_news_oper (link int primary key, auth varchar(255), date timestamp, text text);
create table if not exists dks.ro_news_oper_shown (link int, login varchar(128));
create or replace function dks.ro_web_news_oper() returns table (auth varchar, date timestamp, text text) language sql as $$
    with n as (select * from dks.ro_news_oper o where not exists (select 1 from dks.ro_news_oper_shown s where s.link = o.link and s.login = suser_sname())),
    s as (insert into dks.ro_news_oper_shown select link, suser_sname() from n)
    select auth, date, text from n order by link$$;
-- RO_ADD_NOTE lsf, 'note': a note to the saved form
create table if not exists dks.report_notes (link_saved_form bigint, note text, login varchar(128), created timestamp);
create or replace procedure dks.ro_add_note(biLinkSF bigint, cNote varchar) language sql as
    $$insert into dks.report_notes values ($1, $2, suser_sname(), localtimestamp)$$;
-- RO_CALC_SKELET: the #table of a grid tab with the table's skeleton rows that it lacks (by code) added as changed rows
create or replace function dks.ro_calc_skelet(link_table int, table_name varchar, LSF bigint) returns void language plpgsql as $$
declare c refcursor := 'skelet'; t text := lower(table_name); cols text;
begin
    execute format('insert into pg_temp.%I (row_no, code, name, upd, del) select s.row_no, s.code, s.name, 1, 0 from dks.report_table_skelet s
        where s.link_table = $1 and not exists (select 1 from pg_temp.%I x where x.code = s.code)', t, t) using link_table;
    select string_agg(quote_ident(attname), ', ' order by attnum) into cols from pg_attribute
        where attrelid = format('pg_temp.%I', t)::regclass and attnum > 0 and not attisdropped and attname <> 'row_id';
    open c for execute format('select %s from pg_temp.%I order by row_no', cols, t);
end$$;
-- RO_SAVE_REPORT (a form's SAVE_OBJECT_METHOD_SQL): saves the editor's #tables (#alias of each tab) into the saved form that
-- #head names (link_saved_form): grid rows changed, deleted (del = 1) or added, the head's fields. A row without a name
-- rejects the save (@bExcess = 1, the messages as the result set); else @iLinkSF is the saved form and the result set the
-- rows it received (@cText: the columns' titles)
create or replace procedure dks.ro_save_report(inout iLinkSF int, inout cText varchar, inout bExcess smallint, RepeatRequest int default null)
    language plpgsql as $$
declare c refcursor := 'saved'; lsf int; f int; t record; r text; bad text := '';
begin
    for r in select relname from pg_class where relnamespace = pg_my_temp_schema() and relname like '#%'
        and exists (select 1 from pg_attribute where attrelid = pg_class.oid and attname = 'link_saved_form') loop
        execute format('select max(link_saved_form) from pg_temp.%I', r) into lsf;
        exit when lsf is not null;
    end loop;
    f := (select link_form from dks.report_saved_forms where link_saved_form = lsf);
    create temp table if not exists save_protocol (tab varchar(255), row_no int, name varchar(255), op varchar(20));
    truncate save_protocol;
    if f is null then
        bad := 'Не определена сохраняемая форма';
    end if;
    for t in select * from dks.report_tables where link_form = f and table_type in (0, 1) and to_regclass('pg_temp."#' || lower(alias) || '"') is not null loop
        execute format('select string_agg(coalesce(row_no::text, ''новая''), '', '') from pg_temp.%I where coalesce(del, 0) <> 1 and coalesce(trim(name), '''') = ''''',
            '#' || lower(t.alias)) into r;
        if r is not null then bad := bad || format('Таблица "%s": не заполнено наименование в строках %s. ', t.name, r); end if;
    end loop;
    if bad <> '' then
        iLinkSF := lsf; bExcess := 1; cText := 'Сообщение';
        open c for select trim(bad) as message;
        return;
    end if;
    for t in select * from dks.report_tables where link_form = f and table_type in (0, 1) and to_regclass('pg_temp."#' || lower(alias) || '"') is not null loop
        r := '#' || lower(t.alias);
        execute format('with d as (delete from dks.report_saved_rows s using pg_temp.%I x where s.link_saved_form = $1 and s.link_table = $2
            and s.row_no = x.row_no and x.del = 1 returning s.row_no, s.name) insert into save_protocol select $3, row_no, name, ''удалена'' from d', r)
            using lsf, t.link_table, t.name;
        execute format('with u as (update dks.report_saved_rows s set code = x.code, name = x.name, col1 = x.col1, col2 = x.col2, col3 = x.col3
            from pg_temp.%I x where s.link_saved_form = $1 and s.link_table = $2 and s.row_no = x.row_no and coalesce(x.del, 0) <> 1 returning s.row_no, s.name)
            insert into save_protocol select $3, row_no, name, ''изменена'' from u', r) using lsf, t.link_table, t.name;
        execute format('with i as (insert into dks.report_saved_rows select $1, $2, coalesce(x.row_no, (select coalesce(max(row_no), 0) from dks.report_saved_rows
            where link_saved_form = $1 and link_table = $2) + row_number() over ()), x.code, x.name, x.col1, x.col2, x.col3 from pg_temp.%I x
            where coalesce(x.del, 0) <> 1 and not exists (select 1 from dks.report_saved_rows s where s.link_saved_form = $1 and s.link_table = $2 and s.row_no = x.row_no)
            returning row_no, name) insert into save_protocol select $3, row_no, name, ''добавлена'' from i', r) using lsf, t.link_table, t.name;
    end loop;
    for t in select * from dks.report_tables where link_form = f and table_type = 2 and to_regclass('pg_temp."#' || lower(alias) || '"') is not null loop
        execute format('insert into dks.report_saved_head select $1, x.name, x.note, x.is_final, x.kind, x.doc_date, x.hidden_code from pg_temp.%I x limit 1
            on conflict (link_saved_form) do update set name = excluded.name, note = excluded.note, is_final = excluded.is_final, kind = excluded.kind,
            doc_date = excluded.doc_date, hidden_code = excluded.hidden_code', '#' || lower(t.alias)) using lsf;
        insert into save_protocol values (t.name, null, null, 'сохранена');
    end loop;
    iLinkSF := lsf; bExcess := 0; cText := 'Таблица&Строка&Наименование&Действие';
    open c for select * from save_protocol;
end$$;

-- Report1, Report2, ExportDBF, CallExcl, FormExcelClient, FormExcelClientRecive, DownloadDocs, doc_eod_save, FormCheckReportDemo
-- values of saved forms: table, row code, column; printing: the form's generator (0 - Excel template and DBF, 1 - xls,
-- 2 - ods, 3 - html by Repmaker) and its template in the report folder; rows of the printed report
create table if not exists dks.report_values (link_saved_form int, link_table int, row_code varchar(50), col int, value varchar(254));
alter table dks.report_forms add column if not exists print_generator int not null default 0;
alter table dks.report_forms add column if not exists print_template varchar(255);
alter table dks.report_forms add column if not exists export_codepage int not null default 2;
alter table dks.report_saved_forms add column if not exists atr varchar(50);
alter table dks.report_saved_forms add column if not exists demo int not null default 0;
create table if not exists dks.report_rows (link_table int, orders int, row_code varchar(50), name varchar(255));
create or replace function dks.rn_get_print_generator(link bigint) returns int language sql stable as $$
    select coalesce(f.print_generator, 0) from dks.report_saved_forms s join dks.report_forms f on f.link_form = s.link_form
    where s.link_saved_form = link$$;
create or replace function dks.rn_get_print_generator(link varchar) returns int language sql stable as
    'select dks.rn_get_print_generator(trim(link)::bigint)';
create or replace function dks.rn_get_name_shablon(link bigint) returns varchar language sql stable as $$
    select f.print_template from dks.report_saved_forms s join dks.report_forms f on f.link_form = s.link_form
    where s.link_saved_form = link$$;
-- RN_PRINT_SVOD link, delete empty rows, 1 - the rows (code, name, col1..col3 of the tables), 0 - the heading (form, organisation)
create or replace function dks.rn_print_svod(link varchar, bDelEmptyRows int, bData int, bXml int) returns refcursor language plpgsql as $$
declare c refcursor := 'svod';
begin
    if bData = 1 then
        open c for select r.orders, r.row_code as code, r.name,
            max(case when v.col = 1 then v.value end) as col1, max(case when v.col = 2 then v.value end) as col2,
            max(case when v.col = 3 then v.value end) as col3
        from dks.report_saved_forms s join dks.report_tables t on t.link_form = s.link_form join dks.report_rows r on r.link_table = t.link_table
        left join dks.report_values v on v.link_saved_form = s.link_saved_form and v.link_table = t.link_table and v.row_code = r.row_code
        where s.link_saved_form::text = trim(link) group by t.link_table, r.orders, r.row_code, r.name
        having bDelEmptyRows = 0 or count(nullif(trim(v.value), '')) > 0 order by t.link_table, r.orders;
    else
        open c for select f.code as form_code, f.name as form_name, d.name as dep_name, s.link_saved_form
        from dks.report_saved_forms s join dks.report_forms f on f.link_form = s.link_form
        left join dks.dictionary_department d on d.link = s.link_organization where s.link_saved_form::text = trim(rn_print_svod.link);
    end if;
    return c;
end$$;
-- Excel client: the saved form's values as lines lsf<TAB>table<TAB>row<TAB>col<TAB>value; the upload (#table of orders, data
-- in that form) saves them: @over 1 - overwrites values, 0 - fills only empty ones; lines of tables not in the form are
-- rejected, with @bCheckKS = 1 listed in a protocol (html)
create or replace function dks.rn_get_data_for_excel_client(LSF varchar) returns table (data text) language sql stable as $$
    select concat_ws(E'\t', v.link_saved_form, v.link_table, v.row_code, v.col, v.value) from dks.report_values v
    where v.link_saved_form::text = trim(LSF) order by v.link_table, v.row_code, v.col$$;
create or replace procedure dks.rn_save_data_from_excel_client(tmp_table varchar, over int, inout result varchar,
    bCheckKS int default null) language plpgsql as $$
declare r record; f text[]; n int := 0; bad text := ''; c refcursor := 'excel_protocol';
begin
    for r in execute format('select orders, data from %I order by orders', lower(tmp_table)) loop
        -- the empty line after the client's last CRLF (on Mono Request.Form.ToString() ends it with "=")
        continue when trim(coalesce(r.data, ''), '=') = '';
        f := string_to_array(r.data, E'\t');
        if array_length(f, 1) < 5 or not exists (select 1 from dks.report_saved_forms s join dks.report_tables t on t.link_form = s.link_form
            where s.link_saved_form::text = f[1] and t.link_table::text = f[2]) then
            bad := bad || format('<tr><td>%s</td><td>%s</td></tr>', r.orders, r.data);
            continue;
        end if;
        if over = 1 then
            delete from dks.report_values where link_saved_form = f[1]::int and link_table = f[2]::int and row_code = f[3] and col = f[4]::int;
        end if;
        if not exists (select 1 from dks.report_values where link_saved_form = f[1]::int and link_table = f[2]::int and row_code = f[3] and col = f[4]::int) then
            insert into dks.report_values values (f[1]::int, f[2]::int, f[3], f[4]::int, f[5]);
            n := n + 1;
        end if;
    end loop;
    result := format('Сохранено значений: %s', n) || case when bad <> '' then '. Отклонены строки не своих таблиц' else '' end;
    if bCheckKS = 1 and bad <> '' then
        open c for select '<table border=1><tr><th>Строка</th><th>Данные</th></tr>' || bad || '</table>' as html;
    end if;
end$$;
-- export of saved forms (the object's WEB_EXPORT_PROC): the file names, then each file's lines: an XML of the form's values,
-- its attachments (<document>) inside <position>; the export log in #tabExportLog; the file's code page (0 - 866, 1 - 1251, 2 - utf-8)
create table if not exists dks.report_documents (link_saved_form int, name varchar(255), date varchar(20), type varchar(10), content text);
create table if not exists dks.departments (link int primary key);
alter table dks.departments add column if not exists code varchar(50);
create or replace function dks.web_export_docs(varKSiMode varchar, varKStableName varchar, tWithChildren varchar, tToOneFile varchar)
    returns refcursor language plpgsql as $$
declare c refcursor := 'export_000'; d refcursor; l record; n int := 0;
begin
    open c for execute format('select f.code || ''_'' || s.link_saved_form || ''.xml'' as name, s.link_saved_form from %I x'
        || ' join dks.report_saved_forms s on s.link_saved_form = x.link join dks.report_forms f on f.link_form = s.link_form order by x.link', lower(varKStableName));
    for l in execute format('select x.link, f.code from %I x join dks.report_saved_forms s on s.link_saved_form = x.link'
        || ' join dks.report_forms f on f.link_form = s.link_form order by x.link', lower(varKStableName)) loop
        n := n + 1;
        d := format('export_%s', lpad(n::text, 3, '0'));
        open d for select format('<report form="%s" lsf="%s" mode="%s">', l.code, l.link, varKSiMode) union all select '<position>'
            union all (select format('<value table="%s" row="%s" col="%s">%s</value>', v.link_table, v.row_code, v.col, v.value)
                from dks.report_values v where v.link_saved_form = l.link order by v.link_table, v.row_code, v.col)
            union all (select format('<document><name>%s</name><date>%s</date><content>%s</content><type>%s</type></document>', a.name, a.date, a.content, a.type)
                from dks.report_documents a where a.link_saved_form = l.link order by a.name)
            union all select '</position>' union all select '</report>';
        execute format('insert into %I (txt) values (%L)', '#tabexportlog', format('Выгружен отчет %s (%s)', l.link, l.code));
    end loop;
    return c;
end$$;
create or replace procedure dks.ra_export_form_get_codepage(iLINK_SAVED_FORM int, tMode int, inout tCodePage smallint) language sql as $$
    select coalesce((select f.export_codepage from dks.report_saved_forms s join dks.report_forms f on f.link_form = s.link_form
        where s.link_saved_form = iLINK_SAVED_FORM), case when tMode = 2 then 1 else 0 end)::smallint$$;
-- RN_SAVE_REPORT_KBK: the result of sending a report to the ministry's site
create table if not exists dks.report_send_log (dep_code varchar(50), send_date varchar(10), dictionary varchar(100), status varchar(100),
    message varchar(4000), atr varchar(50), login varchar(128));
create or replace procedure dks.rn_save_report_kbk(iLink int, cCode varchar, iType int, cDate varchar, cDictionary varchar, iState int,
    cStatus varchar, iErr int, cMessage varchar, cAtr varchar) language sql as
    $$insert into dks.report_send_log values (cCode, cDate, cDictionary, cStatus, cMessage, cAtr, suser_sname())$$;
-- signing (ЭЦП): options (TypeECP 1 - CryptoPro, 2 - ключ-пароль, 3 - со штампом времени; OID filter), the login's key,
-- options of the server (r_options), documents' texts to sign and the signatures saved
create table if not exists dks.i_report_options_ecp (typeecp int, oid varchar(100));
create table if not exists dks.user_certificates (login varchar(128) primary key, sert_name varchar(255));
create table if not exists dks.r_options (code varchar(50) primary key, value varchar(1000));
create table if not exists dks.doc_signatures (doc_code varchar(100), link int, signature text, stamp timestamp, login varchar(128));
create or replace function dks.sertname_by_user() returns varchar language sql stable as
    'select sert_name from dks.user_certificates where login = suser_sname()';
create or replace procedure dks.rn_get_r_option(varKSOptionCode varchar, inout varKSValue int) language sql as
    $$select value::int from dks.r_options where code = varKSOptionCode and value ~ '^-?[0-9]+$'$$;
-- web_sign_DocsList: a text of each saved form of @xmlLinks (its values) to sign
create or replace function dks.web_sign_docslist(cDocCode varchar, xmlLinks text) returns table (link int, text text) language sql stable as $$
    select l.link, coalesce(string_agg(concat_ws(';', v.link_table, v.row_code, v.col, v.value), E'\r\n' order by v.link_table, v.row_code, v.col), '')
    from (select (regexp_matches(xmlLinks, 'Link="(\d+)"', 'g'))[1]::int link) l left join dks.report_values v on v.link_saved_form = l.link
    group by l.link order by l.link$$;
create or replace procedure dks.web_sign_docssign(cDocCode varchar, xmlLinks text, inout "out" varchar) language plpgsql as $$
declare m text[]; n int := 0;
begin
    for m in select regexp_matches(xmlLinks, 'Link="(\d+)" Signature="([^"]*)"', 'g') loop
        if m[2] = '' then continue; end if;
        insert into dks.doc_signatures values (cDocCode, m[1]::int, m[2], null, suser_sname());
        n := n + 1;
    end loop;
    "out" := format('Подписано документов: %s', n);
end$$;
create or replace procedure dks.web_sign_add_stamp_time(cDocCode varchar, xmlLinks text, inout "out" varchar) language plpgsql as $$
begin
    call dks.web_sign_docssign(cDocCode, xmlLinks, "out");
    update dks.doc_signatures set stamp = localtimestamp where stamp is null and doc_code = cDocCode and login = suser_sname();
    "out" := "out" || ' (со штампом времени)';
end$$;
-- web_eod_save: files of the document for the mail robot: names (of the file, of the server's, its folder, the robot's e-mail),
-- the table names of the document's config, then each table: the document links
create or replace procedure dks.web_eod_save(cTable varchar, cDocCode varchar, xmlconfig text, inout filenameload varchar,
    inout filenameserver varchar, inout pathtosave varchar, inout emailserver varchar) language plpgsql as $$
declare t text; n int := 0; c refcursor := 'eod_000'; d refcursor;
begin
    filenameload := cDocCode || to_char(localtimestamp, 'HH24MISS');
    filenameserver := 'srv' || filenameload;
    pathtosave := (select value from dks.r_options where code = 'EOD_PATH');
    emailserver := (select value from dks.r_options where code = 'EOD_EMAIL');
    open c for select (regexp_matches(xmlconfig, '<Table Name="([^"]+)"', 'g'))[1] as name;
    for t in select (regexp_matches(xmlconfig, '<Table Name="([^"]+)"', 'g'))[1] loop
        n := n + 1;
        d := format('eod_%s', lpad(n::text, 3, '0'));
        open d for select (regexp_matches(xmlconfig, 'Link="(\d+)"', 'g'))[1]::int as link;
    end loop;
end$$;
-- web_eod_form_text: the text file of the documents in @cTable (one line a value), its name
create or replace procedure dks.web_eod_form_text(cDocCode varchar, cTable varchar, inout filename varchar) language plpgsql as $$
declare c refcursor := 'eod_text';
begin
    filename := cDocCode || '.txt';
    open c for execute format('select concat_ws(''|'', v.link_saved_form, v.link_table, v.row_code, v.col, v.value) || E''\r\n'' from %I x'
        || ' join dks.report_values v on v.link_saved_form = x.link order by v.link_saved_form, v.link_table, v.row_code, v.col', lower(cTable));
end$$;
-- demo check of a report file: import (#import_table: FORM=<form code>, ORG=<organisation code>, table|row|col|value lines)
-- into a demo saved form; its check: each table's ИТОГО row equals the sum of the other rows, per column
create or replace function dks.rn_get_text_demo_ks() returns varchar language sql stable as
    $$select value from dks.r_options where code = 'DEMO_KS_TEXT'$$;
create or replace function dks.ra_get_coding_by_filename(filename varchar) returns int language sql stable as
    $$select case when lower(filename) like '%.dos' then 1 when lower(filename) like '%.win' then 2 else 0 end$$;
create or replace procedure dks.ro_import_report(varKStableName varchar, inout res varchar, inout bExcess smallint,
    RepeatRequest int default null, tDemoMode smallint default 0) language plpgsql as $$
declare form text; org text; lf int; lo int; lsf int; r record; f text[]; c refcursor := 'import_protocol';
begin
    execute format('select max(substr(txt, 6)) from %I where txt like ''FORM=%%''', lower(varKStableName)) into form;
    execute format('select max(substr(txt, 5)) from %I where txt like ''ORG=%%''', lower(varKStableName)) into org;
    select link_form into lf from dks.report_forms where code = trim(form);
    select link into lo from dks.departments where code = trim(org);
    bExcess := 0;
    if lf is null or lo is null then
        res := 'Отчет не загружен';
        open c for select format('Не найдена форма "%s"', coalesce(form, '')) where lf is null
            union all select format('Не найдена организация "%s"', coalesce(org, '')) where lo is null;
        return;
    end if;
    lsf := (select coalesce(max(link_saved_form), 0) + 1 from dks.report_saved_forms);
    insert into dks.report_saved_forms (link_saved_form, link_form, link_organization, demo) values (lsf, lf, lo, tDemoMode);
    for r in execute format('select txt from %I where txt like ''%%|%%'' order by orders', lower(varKStableName)) loop
        f := string_to_array(r.txt, '|');
        insert into dks.report_values select lsf, t.link_table, f[2], f[3]::int, f[4] from dks.report_tables t
        where t.link_form = lf and t.link_table::text = f[1];
    end loop;
    res := format('Отчет загружен. Результат @ %s', lsf);
    open c for select res;
end$$;
create or replace procedure dks.rn_web_check_ks_demo(LSF int, inout cText varchar, itog int default 0) language plpgsql as $$
declare c refcursor := 'check_protocol';
begin
    cText := 'Таблица&Колонка&Итого&Сумма строк&Результат';
    open c for select * from (select t.name, v.col, sum(case when v.row_code = 'ИТОГО' then v.value::numeric end) itogo,
            sum(case when v.row_code <> 'ИТОГО' then v.value::numeric end) summa
        from dks.report_values v join dks.report_tables t on t.link_table = v.link_table where v.link_saved_form = LSF and v.value ~ '^-?[0-9.]+$'
        group by t.name, v.col) x, lateral (select case when x.itogo is not distinct from x.summa then 'Верно' else 'Ошибка' end as result) y
        where itog = 0 or y.result = 'Ошибка' order by x.name, x.col;
end$$;
-- printing through the Excel client (generator 0; Report.TIP.PRINT): DOC_EDIT, called with the #PRINT_OPTIONS of the print
-- dialog, gives REP_HEAD (the object, period, organisation, the form's xlt template, its Repmaker xls and add-in module),
-- REP_TABLE_<n> (orders, code, name, del, col1..col3 of each table of the form) and REP_NASTR (one row: a column per print option)
alter table dks.report_forms add column if not exists print_xlt varchar(255);
alter table dks.report_forms add column if not exists print_module varchar(255);
create or replace function dks.doc_print(iCode int, biLink bigint) returns void language plpgsql as $$
declare tb record; c refcursor; i int := 0; o text;
begin
    create temp table if not exists doc_print_tabs (n int, table_type int, tab_name varchar(255), link_table int, alias varchar(50));
    truncate doc_print_tabs;
    insert into doc_print_tabs select 0, 2, 'Заголовок', 0, 'REP_HEAD';
    insert into doc_print_tabs select row_number() over (order by t.link_table), 1, t.name, t.link_table, 'REP_TABLE_' || row_number() over (order by t.link_table)
        from dks.report_tables t join dks.report_saved_forms s on s.link_form = t.link_form where s.link_saved_form = biLink;
    insert into doc_print_tabs select 1000, 4, 'Настройки', 0, 'REP_NASTR';
    c := 'doc_edit_00';
    open c for select table_type, tab_name, link_table, alias from doc_print_tabs order by n;
    for tb in select * from doc_print_tabs order by n loop
        i := i + 1;
        c := format('doc_edit_%s', lpad(i::text, 2, '0'));
        if tb.table_type = 2 then
            open c for select (select code from dks.s_objects where link = iCode) as "Object", coalesce(s.begin_date, date_trunc('year', localtimestamp)) as begin_date,
                coalesce(s.period_type, 1) as period_type, coalesce(s.period_number, 0) as period, d.name as dep_name, f.print_xlt as "Query_Report",
                f.print_template as "Query_RepMaker", coalesce(f.print_module, '') as "Query_Add_Module"
            from dks.report_saved_forms s join dks.report_forms f on f.link_form = s.link_form left join dks.dictionary_department d on d.link = s.link_organization
            where s.link_saved_form = biLink;
        elsif tb.table_type = 1 then
            open c for select r.orders, r.row_code as code, r.name, 0 as del, max(case when v.col = 1 then v.value end) as col1,
                max(case when v.col = 2 then v.value end) as col2, max(case when v.col = 3 then v.value end) as col3
            from dks.report_rows r left join dks.report_values v on v.link_saved_form = biLink and v.link_table = r.link_table and v.row_code = r.row_code
            where r.link_table = tb.link_table group by r.orders, r.row_code, r.name order by r.orders;
        else
            execute 'select string_agg(format(''%L::varchar as %I'', "value", lower(code)), '', '') from "#print_options"' into o;
            open c for execute 'select ' || coalesce(o, '''''::varchar as nastr');
        end if;
    end loop;
end$$;
-- the print's organisation data (the login's department), its officials, the order heading, declensions; the work date
create table if not exists dks.dictionary_sklon (word varchar(100), rod varchar(100), dat varchar(100), vin varchar(100));
create table if not exists dks.dictionary_otv_face (dep_link int, name varchar(100), face_name varchar(255));
create or replace view dks.user_info as select u.dep_link, to_char(localtimestamp, 'dd.mm.yyyy') as workdate from dks.db_users u where u.login = suser_sname();
create or replace function dks.printdoc_getdepdata() returns table ("LONGNAME" varchar, "ORGNAME" varchar, "GLBUH" varchar, chief varchar,
    "CHIEF_POST" varchar, "OKPO" varchar, "SONO" varchar, "REGION" varchar, "USER_POST" varchar, "CURR_USER" varchar, "PPP_CODE" varchar,
    "PPP_NAME" varchar) language sql stable as $$
    select d.name, m.name, (select face_name from dks.dictionary_otv_face where dep_link = d.link and name = 'Главный бухгалтер'),
        (select face_name from dks.dictionary_otv_face where dep_link = d.link and name = 'Руководитель'), 'Руководитель'::varchar,
        null::varchar, null::varchar, null::varchar, null::varchar, suser_sname()::varchar, p.code, d.name
    from dks.user_info u join dks.dictionary_department d on d.link = u.dep_link left join dks.dictionary_department m on m.link = d.main_link
    left join dks.departments p on p.link = d.link$$;
create or replace function dks.get_kadr_order_header_data() returns table ("ORD_HEAD" varchar, "TOWN" varchar) language sql stable as $$
    select (select value from dks.r_options where code = 'ORD_HEAD'), (select value from dks.r_options where code = 'TOWN')$$;

-- Maps, Maps2 (and the mcub database), FormAnalizeReport, Maintenance, SettingsWorkPeriod
-- DropTempTable '#x': drops the connection's temp table #x if there is one
create or replace procedure dks.droptemptable(name varchar) language plpgsql as
    $$begin execute format('drop table if exists pg_temp.%I', lower(name)); end$$;
-- RN_SET_VIEW_PERIOD: sets the login's view period (the Navigator section's user_view_period)
create or replace procedure dks.rn_set_view_period(iYear int, iPeriod int, bAllPeriod boolean) language sql as
    $$insert into dks.user_view_period values (suser_sname(), iYear, iPeriod, bAllPeriod) on conflict (login) do update
    set yr = excluded.yr, period = excluded.period, all_periods = excluded.all_periods$$;
-- Maps: regions of a map (its dictionary's SELECT_RECORDS_METHOD_SQL reads them); GET_MAP_INFO: the region's name and info by its colour
create table if not exists dks.map_regions (link int primary key, name_org varchar(255), color int, info varchar(255));
create or replace function dks.rt_get_map_info(varKSiColor int) returns table (info varchar) language sql stable as
    $$select v.x from dks.map_regions r, lateral (values (1, r.name_org), (2, r.info)) v(n, x) where r.color = varKSiColor order by r.link, v.n$$;
-- Maps2: form periodicity, columns of the forms' tables (Utils.GetKeyColumns); analytics data: a value of a row (tab, kbk) and column (col)
-- of an organisation (dep) for a period
alter table dks.report_forms add column if not exists period_type int;
create table if not exists dks.report_coloumns (link_col int primary key, link_table int);
create table if not exists dks.analitics_data (link_form int, period_date date, period varchar(50), dep varchar(50), name_dep varchar(255),
    ord_col int, col varchar(255), tab varchar(50), kbk varchar(50), value numeric(18,2));
-- RT_ARMRUK_FORM_LIST 'yyyymmdd','yyyymmdd': the forms with data in the dates
create or replace function dks.rt_armruk_form_list(cBeginDate varchar, cEndDate varchar)
    returns table (name varchar, link_form int, code varchar, period_type int) language sql stable as
    $$select f.name, f.link_form, f.code, f.period_type from dks.report_forms f where exists (select 1 from dks.analitics_data a
    where a.link_form = f.link_form and a.period_date between cBeginDate::date and cEndDate::date) order by f.name$$;
-- save points of the user
create table if not exists dks.web_save_points (link int, login varchar(128));
create or replace view dks.rt_view_web_save_point_by_user as select link from dks.web_save_points where login = suser_sname();
-- RT_ARMRUK_GET_STATUS orgs, form, period type, date: statuses of the form's reports of the organisations named in orgs
create table if not exists dks.armruk_status (dep varchar(50), form_code varchar(50), period_type int, status int);
create or replace function dks.rt_armruk_get_status(cOrgs varchar, cFormCode varchar, iPeriodType int, cDate varchar)
    returns table (status int) language sql stable as
    $$select s.status from dks.armruk_status s where position(s.dep in cOrgs) > 0 and s.form_code = cFormCode and s.period_type = iPeriodType order by s.dep$$;
-- RT_REPORT_ANALITICS over #analitics_links (forms), #analitics_filters (DEP - organisations, type 1 - rows) in the dates: the counts
-- (row_lists, col_lists), the header (rows PERIOD, DEP, NAME_DEP, ORD_COL, COL; a column each), the sidewall (tab, kbk), the data
-- (a row per sidewall row, a column per header column), the periods; with iPrint 1 (DynamicSelection) the FormDictionary section's print shape
create or replace function dks.rt_report_analitics(iPeriodType int, cBeginDate varchar, iBeginNumber int, cEndDate varchar, iEndNumber int,
    iStatus int, cLinkPoints varchar, iFlag int, iMode int, iPrint int default null) returns refcursor language plpgsql as $$
declare a refcursor := 'analitics_1'; h refcursor := 'analitics_2'; s refcursor := 'analitics_3'; d refcursor := 'analitics_4';
    p refcursor := 'analitics_5'; w text; hv text[] := array['', '', '', '', '']; dv text := ''; r record; n int := 0;
begin
    if iPrint = 1 then return dks.rt_report_analitics_print(iPeriodType, cBeginDate, iBeginNumber, cEndDate, iEndNumber, iStatus); end if;
    w := format(' from dks.analitics_data where period_date between %L::date and %L::date', cBeginDate, cEndDate)
        || ' and (not exists (select 1 from "#analitics_links") or link_form in (select link_f from "#analitics_links"))'
        || ' and (not exists (select 1 from "#analitics_filters" where code = ''DEP'') or dep in (select value from "#analitics_filters" where code = ''DEP''))'
        || ' and (not exists (select 1 from "#analitics_filters" where type = 1) or kbk in (select value from "#analitics_filters" where type = 1))';
    for r in execute 'select period, dep, name_dep, ord_col, col' || w || ' group by 1, 2, 3, 4, 5 order by min(period_date), 2, 4, 5' loop
        n := n + 1;
        hv := array[hv[1] || ',' || quote_nullable(r.period), hv[2] || ',' || quote_nullable(r.dep), hv[3] || ',' || quote_nullable(r.name_dep),
            hv[4] || ',' || quote_nullable(r.ord_col::text), hv[5] || ',' || quote_nullable(r.col)];
        dv := dv || format(', sum(case when period = %L and dep = %L and col = %L then value end) c%s', r.period, r.dep, r.col, n);
    end loop;
    open a for select 1 as row_lists, 1 as col_lists;
    if n = 0 then
        open h for select null::varchar as c0 where false;
        open d for select null::numeric as c0 where false;
    else
        open h for execute format('values (%s), (%s), (%s), (%s), (%s)', substr(hv[1], 2), substr(hv[2], 2), substr(hv[3], 2), substr(hv[4], 2), substr(hv[5], 2));
        open d for execute 'select ' || substr(dv, 3) || w || ' group by tab, kbk order by tab, kbk';
    end if;
    open s for execute 'select tab, kbk' || w || ' group by tab, kbk order by tab, kbk';
    open p for execute 'select period, min(period_date) as period_date' || w || ' group by period order by 2';
    return a;
end$$;
-- mcub: the second database (the ARM's report menu); Maps2 keeps its saved views there as items of TopItem
create schema if not exists mcub;
create table if not exists mcub.armreportsfromcp (orders int, value varchar(255), note varchar(255), topitem int, type int);
-- RN_WEB_GET_ANALIZ: analysis of a consolidated report's rows. @lsf: the tables (name, link_table), their rows (link_table, code) and,
-- if the rows have KBK, the KBK list (text, value); with @link_table, @code[, @shifr]: the organisations' values of the row, the grid's
-- columns (FIELD_DATA, TITLE) and the cells' colours (ARGB: red where the fact is under the plan)
create table if not exists dks.rn_analiz (lsf varchar(50), link_table int, table_name varchar(255), code varchar(50), shifr varchar(50),
    name_org varchar(255), plan numeric(18,2), fact numeric(18,2));
create or replace function dks.rn_web_get_analiz(lsf varchar, link_table varchar default null, code varchar default null, shifr varchar default null)
    returns refcursor language plpgsql as $$
declare a refcursor := 'analiz_1'; b refcursor := 'analiz_2'; c refcursor := 'analiz_3';
begin
    if link_table is null then
        open a for select x.table_name as name, x.link_table from dks.rn_analiz x where x.lsf = $1 group by 1, 2 order by 2;
        open b for select distinct x.link_table, x.code from dks.rn_analiz x where x.lsf = $1 order by 1, 2;
        if exists (select 1 from dks.rn_analiz x where x.lsf = $1 and x.shifr is not null) then
            open c for select distinct x.shifr as text, x.shifr as value from dks.rn_analiz x where x.lsf = $1 and x.shifr is not null order by 1;
        end if;
    else
        open a for select x.name_org, x.plan, x.fact from dks.rn_analiz x
            where x.lsf = $1 and x.link_table::text = $2 and x.code = $3 and ($4 is null or x.shifr = $4) order by x.name_org;
        open b for select * from (values ('name_org', 'Организация'), ('plan', 'План'), ('fact', 'Исполнено')) v(field_data, title);
        open c for select -1 as name_org, -1 as plan, case when x.fact < x.plan then -65536 else -1 end as fact from dks.rn_analiz x
            where x.lsf = $1 and x.link_table::text = $2 and x.code = $3 and ($4 is null or x.shifr = $4) order by x.name_org;
    end if;
    return a;
end$$;
-- RO_SAVE_NEWS_FOR_WEB @link output, text, type, begin, end, file, 'uid,...': an operative message (the EditReport section's ro_news_oper)
-- to the users; @link - its number
alter table dks.ro_news_oper add column if not exists users varchar(4000);
create or replace procedure dks.ro_save_news_for_web(inout link int, cText varchar, iType int, cBegin varchar, cEnd varchar, cFile varchar,
    cUsers varchar) language sql as $$insert into dks.ro_news_oper (link, auth, date, text, users)
    select coalesce(max(o.link), 0) + 1, suser_sname(), localtimestamp, cText, cUsers from dks.ro_news_oper o returning link$$;
-- officials of the organisations (who sign the printed forms): RT_VIEW_WEB_BOSS; RT_WEB_SAVE_DICT_PRINT adds the rows of #RT_VIEW_WEB_BOSS
create table if not exists dks.dict_print (link int generated by default as identity primary key, dep_link int, post varchar(254), fio varchar(254));
create or replace view dks.rt_view_web_boss as
    select p.link, d.name as name_org, p.post, p.fio from dks.dict_print p left join dks.dictionary_department d on d.link = p.dep_link;
create or replace procedure dks.rt_web_save_dict_print() language plpgsql as
    $$begin insert into dks.dict_print (dep_link, post, fio) select (select d.link from dks.dictionary_department d where d.name = b.name_org), b.post, b.fio
    from "#rt_view_web_boss" b; end$$;

-- FormDictionary, TreeDictionaryInput, DictionaryInput (ActXDict); FormSelection, DynamicSelection, FilterList
-- dictionaries: an object code ("FORM.DICTIONARY_X;dap" - the part after the last dot before ';') names the dictionary's table;
-- get_CallDictInfo gives its properties TITLE, DICTIONARY_COLUMNS_SHOW, DICTIONARY_HEADERS_SHOW (comma lists), the columns
-- returned to the form DICTIONARY_COLUMNS_LIST and the form's fields they go into DICTIONARY_FIELDS_LIST
create or replace function dks.dict_object(cObjCode varchar) returns varchar language sql immutable as
    $$select regexp_replace(split_part(cObjCode, ';', 1), '^.*\.', '')$$;
create or replace procedure dks.get_calldictinfo(cObjCode varchar, cMode varchar, inout Title varchar, inout ColToShow varchar,
    inout ColHeadersToShow varchar, inout ColToReturn varchar, inout ElementsInto varchar) language sql as $$
    select dks.get_val(o, 'TITLE', 0), dks.get_val(o, 'DICTIONARY_COLUMNS_SHOW', 0), dks.get_val(o, 'DICTIONARY_HEADERS_SHOW', 0),
        dks.get_val(o, 'DICTIONARY_COLUMNS_LIST', 0), dks.get_val(o, 'DICTIONARY_FIELDS_LIST', 0) from dks.dict_object(cObjCode) o$$;
-- web_CallDict: the dictionary's rows (all of them for @PageMode 'get'); no such table - no result set
create or replace function dks.web_calldict(ControlID varchar, SessionID varchar, PageNo int, RowsPerPage int, PageMode varchar)
    returns refcursor language plpgsql as $$
declare c refcursor := 'dict'; t varchar := lower(dks.dict_object(ControlID));
begin
    if to_regclass('dks.' || quote_ident(t)) is null then open c for select; else open c for execute format('select * from dks.%I order by 1', t); end if;
    return c;
end$$;
create table if not exists dks.dictionary_banks (link int primary key, code varchar(20), name varchar(255), bik varchar(9));
-- tree dictionaries (class CLASS_SQLTREE_GROUP): SELECT_RECORDS_METHOD_SQL "exec web_tree_dictionary" gives the children
-- of the node @nLink ('0' - the top ones): link, name, code, OBJ_CODE, HasChildren
create table if not exists dks.dictionary_tree (link int primary key, parent int, code varchar(50), name varchar(255), obj_code varchar(255));
create or replace function dks.web_tree_dictionary(nLink varchar, cDap varchar default null, LSF varchar default null)
    returns table (link int, name varchar, code varchar, "OBJ_CODE" varchar, "HasChildren" int) language sql stable as $$
    select t.link, t.name, t.code, t.obj_code, (select count(*) from dks.dictionary_tree c where c.parent = t.link)::int
    from dks.dictionary_tree t where coalesce(t.parent, 0)::text = trim(nLink) order by t.code$$;
-- selections: link buffers BufferClear/BufferPush are the DocEodLoad section's (dks.buffer of the connection)
-- report columns' names; data of the filled reports by column, organisation and period (status: 2 entered .. 16 approved)
alter table dks.report_coloumns add column if not exists name varchar(255);
create table if not exists dks.report_selection_data (link_col int, dep_code varchar(50), name_dep varchar(255), period_year int,
    period_type int, period_number int, svod int default 0, status int, value numeric(18,2));
-- FormSelection: saved selections, their columns, titles of the selection's attributes (codes of result columns)
create table if not exists dks.report_selection (link int primary key, sid varchar(100), name varchar(200), period_type int, period_year int,
    period_number int, svod int default 0, status int);
create table if not exists dks.report_selection_links (link_up int, link_c int);
create table if not exists dks.report_selection_an (code varchar(50) primary key, title varchar(255));
-- the selection tree: forms (@varKSnLINK_SELF 0), a form's tables (link = -link_table), a table's columns (leaves: childrens 1)
create or replace function dks.rm_report_tree(varKSnLINK_SELF int, varKSnPERIODIC int, varKSnYEAR int, varKSnPeriodNumeric int, varKSnSvod int,
    varKSnStatus int) returns table (link int, name varchar, imageindex int, childrens int, link_f int, link_t int, link_c int) language sql stable as $$
    select f.link_form, (f.code || ' ' || f.name)::varchar, 1, 0, f.link_form, null::int, null::int from dks.report_forms f where varKSnLINK_SELF = 0
    union all select -t.link_table, t.name, 2, 0, t.link_form, t.link_table, null from dks.report_tables t where t.link_form = varKSnLINK_SELF
    union all select c.link_col, c.name, 3, 1, t.link_form, t.link_table, c.link_col from dks.report_coloumns c join dks.report_tables t
        on t.link_table = c.link_table where t.link_table = -varKSnLINK_SELF
    order by 1$$;
-- saves the selection (new: @link_sel 0) with the columns of the buffer REPORT_COL_LINK_CHECKED_SAVE
create or replace procedure dks.rm_save_report_tree(inout new_link int, selname varchar, link_sel int, varKSnYEAR int, varKSnPERIODIC int,
    varKSnPeriodNumeric int, varKSnStatus int, cListCol varchar, cListRow varchar) language plpgsql as $$
begin
    new_link := (select link from dks.report_selection where link = link_sel);
    if new_link is null then
        new_link := (select coalesce(max(link), 0) + 1 from dks.report_selection);
        insert into dks.report_selection (link, sid, name) values (new_link, suser_sname(), selname);
    end if;
    update dks.report_selection set name = selname, period_type = varKSnPERIODIC, period_year = varKSnYEAR, period_number = varKSnPeriodNumeric,
        status = varKSnStatus where link = new_link;
    delete from dks.report_selection_links where link_up = new_link;
    insert into dks.report_selection_links select distinct new_link, link from dks.buffer where spid = pg_backend_pid() and name = 'REPORT_COL_LINK_CHECKED_SAVE';
end$$;
-- prints the selection: a row per organisation, a column _<link_col> per column of the buffer REPORT_COL_LINK_CHECKED, their sum
create or replace function dks.rm_report_selection(varKSnYEAR int, varKSnPERIODIC int, varKSnPeriod_Numeric int, varKSnStatus int, varKSnSvod int)
    returns refcursor language plpgsql as $$
declare c refcursor := 'selection'; cols text;
begin
    select string_agg(format('sum(case when d.link_col = %s then d.value end) as %I', v, '_' || v), ', ' order by v) into cols
        from (select distinct link v from dks.buffer where spid = pg_backend_pid() and name = 'REPORT_COL_LINK_CHECKED') b;
    open c for execute format('select d.name_dep, %s, sum(d.value) as summa from dks.report_selection_data d where d.link_col in '
        || '(select link from dks.buffer where spid = pg_backend_pid() and name = ''REPORT_COL_LINK_CHECKED'') and d.period_year = %s and d.period_type = %s '
        || 'and d.period_number = %s and d.status & %s <> 0 and d.svod = %s group by d.name_dep order by d.name_dep',
        cols, varKSnYEAR, varKSnPERIODIC, varKSnPeriod_Numeric, varKSnStatus, varKSnSvod);
    return c;
end$$;

-- DocEodLoad, ImportFile, FormUplFSO; GetFormData, GetSvodTree
-- report forms, their tables (orders: the table's number in the form) and columns (orders: the column's number, the col of
-- report_values); organisations (budg: the budget recipient's code), budget types; the svod tree of organisation/budget
-- pairs and the login's access to its nodes; saved forms' period; report_dinamics: the numeric values by column link
create or replace view dks.i_report_forms as select link_form, code, name from dks.report_forms;
alter table dks.report_tables add column if not exists orders int;
alter table dks.report_tables add column if not exists link_code_col int;
alter table dks.report_coloumns add column if not exists name varchar(255);
alter table dks.report_coloumns add column if not exists orders int;
alter table dks.report_coloumns add column if not exists col_type int;
alter table dks.departments add column if not exists name varchar(255);
alter table dks.departments add column if not exists budg varchar(50);
alter table dks.report_saved_forms add column if not exists link_type_svod int;
alter table dks.report_saved_forms add column if not exists begin_date timestamp;
alter table dks.report_saved_forms add column if not exists period_type int;
alter table dks.report_saved_forms add column if not exists period_number int;
create table if not exists dks.kl_budg_type (link int primary key, outcode varchar(50), name varchar(255));
create table if not exists dks.ro_svod_tree (link int primary key, link_self int, name varchar(255), link_report_org int,
    link_report_budg int);
create or replace view dks.report_svod_tree as select * from dks.ro_svod_tree;
create table if not exists dks.user_form_access (sid bytea, dep_link int, budg_link int);
-- GetFormData: the reports of the e-budget (LINK 1000-1999: built by the procedure SQL_METHOD)
create table if not exists dks.ebudget_reports_list (link int primary key, name varchar(255), form_code varchar(50), period_type int,
    sql_method varchar(255));
create or replace view dks.report_dinamics as select v.link_saved_form link_sf, k.link_col, v.row_code code_row,
    case when v.value ~ '^-?[0-9]+(\.[0-9]+)?$' then v.value::float end float_val
    from dks.report_values v join dks.report_coloumns k on k.link_table = v.link_table and k.orders = v.col;
-- BufferClear ['name'], BufferPush n, 'name': a list of links for the next calls on this connection
create table if not exists dks.buffer (spid int, name varchar(128), link int);
create or replace procedure dks.bufferclear(name varchar default null) language sql as
    'delete from dks.buffer b where b.spid = pg_backend_pid() and (bufferclear.name is null or b.name = bufferclear.name)';
create or replace procedure dks.bufferpush(link int, name varchar default null) language sql as
    'insert into dks.buffer values (pg_backend_pid(), bufferpush.name, bufferpush.link)';
-- The text report file (lines; 866, or 1251 if the first line is '#%' or the Report1 section's ra_get_coding_by_filename
-- says so): ФОРМА=<report_forms.code>, ОРГ=<departments.code>, ДАТА=<dd.mm.yyyy>, ПЕРИОД=<1 year, 2 quarter,
-- 4 month (default)>, then per table ТАБЛИЦА=<its orders in the form> and its rows <code_row>|<column 1>|<column 2>|...
create or replace function dks.ra_import_field(lines text[], key text) returns text language sql immutable as
    $$select trim(substr(l, length(key) + 2)) from unnest(lines) l where l like key || '=%' limit 1$$;
create or replace function dks.ra_import_values(lines text[]) returns table (tab int, code_row varchar, col int, val float)
language plpgsql immutable as $$
declare l text; t int; p text[];
begin
    foreach l in array coalesce(lines, '{}') loop
        if l like 'ТАБЛИЦА=%' then t := substring(l from '^ТАБЛИЦА=\s*(\d+)')::int;
        elsif t is not null and l like '%|%' then
            p := string_to_array(l, '|');
            for i in 2 .. array_length(p, 1) loop
                if trim(p[i]) ~ '^-?\d+([.,]\d+)?$' then
                    tab := t; code_row := trim(p[1]); col := i - 1; val := replace(trim(p[i]), ',', '.')::float;
                    return next;
                end if;
            end loop;
        end if;
    end loop;
end$$;
-- DocEodLoad: exec dbo.RA_IMPORT_FORM_SELECT_TABLES 0 (the file's tables), 2 (their columns), 3 (the file's description)
-- over #tabImport; no result when the file names no known form
create or replace procedure dks.ra_import_form_select_tables(mode int) language plpgsql as $$
declare lines text[]; f dks.report_forms; c refcursor := 'ra_import_form_select_tables';
begin
    execute 'select array_agg(txt order by orders) from pg_temp."#tabimport"' into lines;
    select * into f from dks.report_forms where code = dks.ra_import_field(lines, 'ФОРМА');
    if f.link_form is null then return; end if;
    if mode = 0 then
        open c for select 1 "CHECKED", t.orders "ORDERS", t.name "NAME", null::int "LINK_COL", t.link_table "LINK_TABLE"
            from dks.report_tables t where t.link_form = f.link_form and t.orders in (select tab from dks.ra_import_values(lines))
            order by t.orders;
    elsif mode = 2 then
        open c for select 1 "CHECKED", k.orders "ORDERS", k.name "NAME", k.link_col "LINK_COL", k.link_table "LINK_TABLE"
            from dks.report_tables t join dks.report_coloumns k on k.link_table = t.link_table
            where t.link_form = f.link_form and (t.orders, k.orders) in (select tab, col from dks.ra_import_values(lines))
            order by t.orders, k.orders;
    elsif mode = 3 then
        open c for select format(E'Форма: %s %s\nОрганизация: %s\nДата: %s\nСтрок: %s', f.code, f.name,
            coalesce((select d.name from dks.departments d where d.code = dks.ra_import_field(lines, 'ОРГ')), 'не найдена'),
            dks.ra_import_field(lines, 'ДАТА'), (select count(distinct (tab, code_row)) from dks.ra_import_values(lines)));
    end if;
end$$;
-- The import procedure of an object (its property WEB_IMPORT_PROC): @varKStableName (the file's lines), @ltCalcItog
-- (1: totals, row ИТОГ), @res OUTPUT (protocol columns '&', then '@tag#caption' buttons), @bExcess OUTPUT (2: a
-- choice of buttons, 3: pick the organisation/budget in the svod tree, #tmpImportWithReport(link) on the re-run),
-- @RepeatRequest (parcel*10 + choice: 0 cancel, 1 replace the report's values, 2 add to them), @tADEMode (1: load
-- into an existing report). The values go to report_values; each parcel received is kept in ra_import_parcels.
create sequence if not exists dks.ra_import_parcel_seq;
create table if not exists dks.ra_import_parcels (parcel int, orders int, txt varchar(8000), filename varchar(128), login varchar(128));
create or replace procedure dks.ra_import_report_web(varKStableName varchar, ltCalcItog smallint, inout res varchar default null,
    inout bExcess smallint default null, RepeatRequest int default null, tADEMode int default null) language plpgsql as $$
declare p int := RepeatRequest / 10; choice int := RepeatRequest % 10; lines text[]; frm int; org int; budg int; dt date;
    pt int; lsf int; c refcursor := 'ra_import_report_web'; tree int;
begin
    bExcess := 0;
    res := 'Таблица&Строк&Значений';
    if to_regclass('pg_temp."#tmpimportwithreport"') is not null then
        execute 'select max(link) from pg_temp."#tmpimportwithreport"' into tree;
        select link_report_org, link_report_budg into org, budg from dks.ro_svod_tree where link = tree;
    end if;
    if not exists (select 1 from dks.ra_import_parcels where parcel = p) then
        if to_regclass('pg_temp.' || quote_ident(lower(varKStableName))) is null then
            open c for select 'Посылка не найдена'::varchar, 0, 0;
            return;
        end if;
        p := nextval('dks.ra_import_parcel_seq');
        execute format('insert into dks.ra_import_parcels select %s, orders, txt, filename, suser_sname() from pg_temp.%I',
            p, lower(varKStableName));
    end if;
    select array_agg(txt order by orders) into lines from dks.ra_import_parcels where parcel = p;
    select link_form into frm from dks.report_forms where code = dks.ra_import_field(lines, 'ФОРМА');
    dt := to_date(dks.ra_import_field(lines, 'ДАТА'), 'DD.MM.YYYY');
    if frm is null or dt is null then
        open c for select ('Не найдена форма ' || coalesce(dks.ra_import_field(lines, 'ФОРМА'), '') || ' или дата отчета')::varchar, 0, 0;
        return;
    end if;
    if tree is null then
        select link into org from dks.departments where code = dks.ra_import_field(lines, 'ОРГ');
    end if;
    if org is null then
        bExcess := 3;
        res := res || '@' || (p * 10 + 1) || '#Импорт';
        open c for select ('Организация ' || coalesce(dks.ra_import_field(lines, 'ОРГ'), '') || ' не найдена')::varchar, 0, 0;
        return;
    end if;
    if choice = 0 then
        open c for select 'Импорт отменен'::varchar, 0, 0;
        return;
    end if;
    select link_saved_form into lsf from dks.report_saved_forms where link_form = frm and link_organization = org
        and link_type_svod is not distinct from budg and begin_date = dt and del = 0;
    if lsf is not null and choice is null and coalesce(tADEMode, 0) = 0 then
        bExcess := 2;
        res := res || '@' || (p * 10 + 1) || '#Заменить@' || (p * 10 + 2) || '#Добавить@' || (p * 10) || '#Отменить';
        open c for select ('Отчет уже загружен (документ ' || lsf || ')')::varchar, 0, 0;
        return;
    end if;
    if lsf is null then
        pt := coalesce(dks.ra_import_field(lines, 'ПЕРИОД')::int, 4);
        lsf := (select coalesce(max(link_saved_form), 0) + 1 from dks.report_saved_forms);
        insert into dks.report_saved_forms (link_saved_form, link_form, link_organization, link_type_svod, begin_date, period_type,
            period_number) values (lsf, frm, org, budg, dt, pt, case pt when 4 then extract(month from dt) when 2 then (extract(month from dt)::int + 2) / 3 else 1 end);
    end if;
    create temp table ra_import_vals on commit drop as
        select t.link_table, k.link_col, v.col, v.code_row, v.val from dks.ra_import_values(lines) v
        join dks.report_tables t on t.link_form = frm and t.orders = v.tab join dks.report_coloumns k on k.link_table = t.link_table and k.orders = v.col
        where t.link_table not in (select link from dks.buffer where spid = pg_backend_pid() and name = 'RA_IMPORT_EXCLUDE_TABLE')
          and k.link_col not in (select link from dks.buffer where spid = pg_backend_pid() and name = 'RA_IMPORT_EXCLUDE_COL');
    if ltCalcItog = 1 then
        insert into ra_import_vals select link_table, link_col, col, 'ИТОГ', sum(val) from ra_import_vals group by link_table, link_col, col;
    end if;
    delete from dks.report_values d where d.link_saved_form = lsf and (choice = 1
        or exists (select 1 from ra_import_vals v where v.link_table = d.link_table and v.col = d.col and v.code_row = d.row_code));
    insert into dks.report_values select lsf, link_table, code_row, col, val from ra_import_vals;
    call dks.bufferclear('RA_IMPORT_EXCLUDE_TABLE');
    call dks.bufferclear('RA_IMPORT_EXCLUDE_COL');
    open c for select t.name, count(distinct v.code_row)::int, count(*)::int from ra_import_vals v
        join dks.report_tables t on t.link_table = v.link_table group by t.orders, t.name
        union all select ('Документ ' || lsf)::varchar, count(distinct v.code_row)::int, count(*)::int from ra_import_vals v;
end$$;
-- ImportFile: RO_WEB_SELECT_TREE_SVOD @nLink, @tree, @AllReports: the svod tree nodes under nLink (0: the roots), all or
-- (@AllReports=0) those the login may see (user_form_access), with the count of their children
create or replace function dks.ro_web_select_tree_svod(nLink int, tree int default 1, AllReports int default 0)
returns table ("LINK_Saved_Form" int, name varchar, image_id varchar, "HasChildren" int) language sql stable as $$
    select r.link, r.name, '0'::varchar, (select count(*) from dks.ro_svod_tree x where x.link_self = r.link)::int
    from dks.ro_svod_tree r where coalesce(r.link_self, 0) = nLink and (AllReports = 1 or exists (select 1 from dks.user_form_access u
        where u.sid = suser_sid() and coalesce(u.dep_link, 0) = coalesce(r.link_report_org, 0) and coalesce(u.budg_link, 0) = coalesce(r.link_report_budg, 0)))
    order by r.name$$;
-- DynamicSelection: saved analytic selections, their settings (SIMPLE_NASTR), columns, attributes (AP) and filters; the AP list
create table if not exists dks.report_analitics (link int primary key, name varchar(254), comments varchar(1000), period_type int,
    start_period_number int, start_period_date varchar(254), end_period_number int, end_period_date varchar(254), start_period_type int,
    end_period_type int, owner_login varchar(128), status int);
create table if not exists dks.report_analitics_nastr (link_up int, code varchar(50), str_val varchar(250), int_val int);
create table if not exists dks.report_analitics_forms (link_up int, link_f int, link_t int, link_c int, col_type int);
create table if not exists dks.report_analitics_ap_list (link int primary key, name varchar(255), code varchar(50));
create table if not exists dks.report_analitics_ap (link_up int, nn int, code varchar(50), type int, row_col int, orders int, itog int,
    formula int, visible int, condition varchar(8000), link_list int, link_alias int, atr_code varchar(50));
create table if not exists dks.report_analitics_filters (link_up int, code_ap varchar(50), type_ap int, outcode varchar(50), value varchar(1000),
    code varchar(50), period_type int, period_number int, period_date varchar(254));
create or replace function dks.rt_analitics_init_filter_grid(link int) returns table (code_ap varchar, type_ap int, outcode varchar, value varchar,
    code varchar, period_type int, period_number int, period_date varchar) language sql stable as $$
    select f.code_ap, f.type_ap, f.outcode, f.value, f.code, f.period_type, f.period_number, f.period_date from dks.report_analitics_filters f
    where f.link_up = link$$;
-- save points (the Maps section's web_save_points): the saved selections of the login, with their names
alter table dks.web_save_points add column if not exists name varchar(254);
-- the login's work date in its task (a new selection starts from it)
create table if not exists dks.user_date (sid bytea, link_task int, begindate timestamp);
-- the tree of a dynamic selection: the selection tree with the column type and the attributes (AP codes, names) of a column
create or replace function dks.rt_analitics_tree(varKSnLINK_SELF int, varKSnPLink int, varKSnPERIODIC int, varKSnPeriodBegindate timestamp,
    varKSnBPeriodNumeric int, varKSnPeriodEnddate timestamp, varKSnEPeriodNumeric int, varKSnSvod int, varKSnStatus int)
    returns table (link int, name varchar, imageindex int, col_type int, atr_code varchar, atr_name varchar, childrens int, link_f int, link_t int,
    link_c int) language sql stable as $$
    select t.link, t.name, t.imageindex, case when t.link_c is null then 0 else 1 end, ''::varchar, ''::varchar, t.childrens, t.link_f, t.link_t, t.link_c
    from dks.rm_report_tree(varKSnLINK_SELF, varKSnPERIODIC, extract(year from varKSnPeriodBegindate)::int, varKSnBPeriodNumeric, varKSnSvod, varKSnStatus) t$$;
-- RT_SAVE_REPORT_ANALITICS: the selection (new: @link_sel 0) from #analitics_links, #analitics_ap, #analitics_filters, #selectedNAS
create or replace procedure dks.rt_save_report_analitics(inout new_link int, link_sel int, selname varchar, pType int, p_s_date varchar, p_s_num int,
    p_s_type int, p_e_date varchar, p_e_num int, p_e_type int, Status int, comments varchar) language plpgsql as $$
begin
    new_link := (select link from dks.report_analitics where link = link_sel);
    if new_link is null then
        new_link := (select coalesce(max(link), 0) + 1 from dks.report_analitics);
        insert into dks.report_analitics (link, owner_login) values (new_link, suser_sname());
        insert into dks.web_save_points (link, login) values (new_link, suser_sname());
    end if;
    update dks.web_save_points set name = selname where link = new_link;
    update dks.report_analitics set name = selname, comments = rt_save_report_analitics.comments, period_type = pType, start_period_date = p_s_date,
        start_period_number = p_s_num, start_period_type = p_s_type, end_period_date = p_e_date, end_period_number = p_e_num,
        end_period_type = p_e_type, status = rt_save_report_analitics.status where link = new_link;
    delete from dks.report_analitics_forms where link_up = new_link;
    insert into dks.report_analitics_forms select new_link, link_f, link_t, link_c, col_type from pg_temp."#analitics_links";
    delete from dks.report_analitics_ap where link_up = new_link;
    insert into dks.report_analitics_ap (link_up, nn, code, type, row_col, orders, itog, formula, visible, condition, atr_code)
        select new_link, nn, code, type, row_col, orders, itog, formula, visibility, condition, code from pg_temp."#analitics_ap";
    delete from dks.report_analitics_filters where link_up = new_link;
    insert into dks.report_analitics_filters (link_up, code_ap, type_ap, value, period_type, period_number, period_date)
        select new_link, code, type, value, period_type, period_number, period_date from pg_temp."#analitics_filters";
    delete from dks.report_analitics_nastr where link_up = new_link;
    insert into dks.report_analitics_nastr select new_link, 'SIMPLE_NASTR', str_val, int_val from pg_temp."#selectednas";
end$$;
create or replace function dks.rt_analitics_get_info_by_link(link int) returns table (caption varchar, author varchar, "DTime" timestamp) language sql stable as
    $$select a.name, a.owner_login, localtimestamp from dks.report_analitics a where a.link = rt_analitics_get_info_by_link.link$$;
-- RT_ANALITICS_FILTER_DATA: the values of an attribute for the filter over the chosen columns (#analitics_links): NAME_DEP - the organisations
-- (link, checked, name, code, outcode), PERIOD - the periods; then the dictionary's columns (colToShow, colHeaderShow, colToReturn); another code - none
create or replace function dks.rt_analitics_filter_data(cCode varchar, iType int, iPeriodType int, cBeginDate varchar, iBeginNumber int,
    cEndDate varchar, iEndNumber int, iStatus int, cLinkPoints varchar) returns refcursor language plpgsql as $$
declare a refcursor := 'a'; b refcursor := 'b';
begin
    if cCode = 'NAME_DEP' then
        open a for select row_number() over (order by dep_code)::int link, 0 checked, name_dep name, dep_code code, dep_code outcode from dks.report_selection_data
            where link_col in (select link_c from pg_temp."#analitics_links") group by dep_code, name_dep;
        open b for select 'code,name'::varchar "colToShow", 'Код,Учреждение'::varchar "colHeaderShow", 'code,name'::varchar "colToReturn";
    elsif cCode = 'PERIOD' then
        open a for select row_number() over (order by period_year, period_number)::int link, 0 checked,
            (period_number || ' / ' || period_year)::varchar name, period_type, period_number, ('01.01.' || period_year)::varchar period_date
            from dks.report_selection_data where link_col in (select link_c from pg_temp."#analitics_links") group by period_type, period_year, period_number;
    else
        open a for select null::int link, 0 checked, null::varchar name, null::varchar code where false;
    end if;
    return a;
end$$;

-- DynamicSelection Print - RT_REPORT_ANALITICS with the 10th argument 1 (the Maps section's function hands it here): the values
-- of the chosen columns (#analitics_links) of the period type between the dates' years and numbers (only #analitics_periods if any) and the
-- statuses, filtered (#analitics_filters: an attribute's values; DEP, NAME_DEP by code or name), laid out by the attributes (#analitics_ap:
-- row_col 0 - rows, 1 - columns, in their order; PERIOD, DEP, NAME_DEP, TAB, COL, ORD_COL; hidden ones only filter), with totals ('Итого')
-- over each attribute marked itog. Result sets: the sizes (col_num, col_set, col_lists, row_num, row_set, row_lists; one list each), the header
-- (a row per column attribute; if any), the sidewall (a column per row attribute; not if there are column attributes only), the values, the
-- totals' cells to colour (BR, ER, BC, EC: sheet rows and columns from 1); no data - the sizes only
-- ra_keys: a cell's keys over the attributes k: the first n attributes' columns (sfx '_s': their sort keys), then the total, then ''; none - null
create or replace function dks.ra_keys(k text[], n int, sfx text) returns text language sql immutable as $$
    select string_agg(case when i <= n then quote_ident(k[i] || sfx) when i > n + 1 then '''''' when sfx = '' then '''Итого'''
        else 'chr(1114109)' end, ', ' order by i) from generate_subscripts(k, 1) i$$;
create or replace function dks.rt_report_analitics_print(iPeriodType int, cBeginDate varchar, iBeginNumber int, cEndDate varchar, iEndNumber int,
    iStatus int) returns refcursor language plpgsql as $$
declare a refcursor := 'analitics_1'; h refcursor := 'analitics_2'; s refcursor := 'analitics_3'; d refcursor := 'analitics_4';
    k refcursor := 'analitics_5'; aps text[] := array['period', 'dep', 'name_dep', 'tab', 'col', 'ord_col']; rk text[]; ri boolean[];
    ck text[]; ci boolean[]; f record; lr int; lc int; nr int; nc int;
    y1 int := substring(cBeginDate from '\d{4}')::int; y2 int := substring(cEndDate from '\d{4}')::int;
begin
    drop table if exists pg_temp.ra_data, pg_temp.ra_cells, pg_temp.ra_rows, pg_temp.ra_cols;
    create temp table ra_data on commit drop as select x.value v, (x.period_number || ' / ' || x.period_year)::text period,
        lpad((x.period_year * 100 + x.period_number)::text, 8, '0') period_s, coalesce(x.dep_code, '')::text dep, coalesce(x.dep_code, '')::text dep_s,
        coalesce(x.name_dep, '')::text name_dep, coalesce(x.name_dep, '')::text name_dep_s, coalesce(t.name, '')::text tab,
        lpad(t.link_table::text, 12, '0') tab_s, coalesce(c.name, '')::text col, lpad(c.link_col::text, 12, '0') col_s, c.link_col::text ord_col,
        lpad(c.link_col::text, 12, '0') ord_col_s
    from dks.report_selection_data x join dks.report_coloumns c on c.link_col = x.link_col left join dks.report_tables t on t.link_table = c.link_table
    where x.link_col in (select link_c from "#analitics_links") and x.status & iStatus <> 0
        and (iPeriodType = 8 and x.period_year between y1 and y2 or x.period_type = iPeriodType
            and x.period_year * 100 + x.period_number between y1 * 100 + iBeginNumber and y2 * 100 + iEndNumber)
        and (not exists (select 1 from "#analitics_periods") or exists (select 1 from "#analitics_periods" p where p.period_type = x.period_type
            and p.period_number = x.period_number and substring(p.period_date from '\d{4}')::int = x.period_year));
    for f in select lower(code) c, array_agg(value::text) v from "#analitics_filters" where lower(code) = any(aps) group by 1 loop
        execute format('delete from ra_data where not (%I = any($1)%s)', f.c,
            case when f.c in ('dep', 'name_dep') then ' or dep = any($1) or name_dep = any($1)' else '' end) using f.v;
    end loop;
    select coalesce(array_agg(lower(code) order by orders, nn), '{}'), array_agg(itog = 1 order by orders, nn) into rk, ri
        from "#analitics_ap" where row_col = 0 and visibility = 1 and lower(code) = any(aps);
    select coalesce(array_agg(lower(code) order by orders, nn), '{}'), array_agg(itog = 1 order by orders, nn) into ck, ci
        from "#analitics_ap" where row_col = 1 and visibility = 1 and lower(code) = any(aps);
    nr := cardinality(rk); nc := cardinality(ck);
    if not exists (select 1 from ra_data) then
        open a for select nc col_num, 0 col_set, 0 col_lists, nr row_num, 0 row_set, 0 row_lists;
        return a;
    end if;
    -- the cells: for each level of rows (all attributes, or the ones before a total) and of columns, the sums
    create temp table ra_cells (r text[], rs text[], c text[], cs text[], v numeric) on commit drop;
    for lr in select nr union select i - 1 from generate_subscripts(rk, 1) i where ri[i] loop
        for lc in select nc union select i - 1 from generate_subscripts(ck, 1) i where ci[i] loop
            execute format('insert into ra_cells select array[%s]::text[], array[%s]::text[], array[%s]::text[], array[%s]::text[], sum(v) from ra_data group by %s',
                dks.ra_keys(rk, lr, ''), dks.ra_keys(rk, lr, '_s'), dks.ra_keys(ck, lc, ''), dks.ra_keys(ck, lc, '_s'),
                coalesce(nullif(concat_ws(', ', dks.ra_keys(rk[1:lr], lr, ''), dks.ra_keys(rk[1:lr], lr, '_s'), dks.ra_keys(ck[1:lc], lc, ''),
                    dks.ra_keys(ck[1:lc], lc, '_s')), ''), '()'));
        end loop;
    end loop;
    create temp table ra_rows on commit drop as select row_number() over (order by rs collate "C")::int n, r, rs from (select distinct r, rs from ra_cells) x;
    create temp table ra_cols on commit drop as select row_number() over (order by cs collate "C")::int n, c, cs from (select distinct c, cs from ra_cells) x;
    select count(*) into lr from ra_rows;
    select count(*) into lc from ra_cols;
    open a for select nc col_num, lc col_set, 1 col_lists, nr row_num, lr row_set, 1 row_lists;
    if nc > 0 then
        open h for execute 'select ' || (select string_agg(format('max(case when k.n = %s then k.c[g.i] end) c%s', j, j), ', ' order by j)
            from generate_series(1, lc) j) || format(' from ra_cols k, generate_series(1, %s) g(i) group by g.i order by g.i', nc);
    end if;
    if nr > 0 or nc = 0 then
        open s for execute 'select ' || coalesce((select string_agg(format('r[%s] c%s', i, i), ', ' order by i) from generate_series(1, nr) i), '''''::text c0')
            || ' from ra_rows order by n';
    end if;
    open d for execute 'select ' || (select string_agg(format('sum(case when k.n = %s then x.v end) c%s', j, j), ', ' order by j) from generate_series(1, lc) j)
        || ' from ra_rows r left join ra_cells x on x.r = r.r left join ra_cols k on k.c = x.c group by r.n order by r.n';
    open k for select nc + r.n "BR", nc + r.n "ER", 1 "BC", nr + lc "EC" from ra_rows r where chr(1114109) = any(r.rs)
        union all select 1, nc + lr, nr + c.n, nr + c.n from ra_cols c where chr(1114109) = any(c.cs) order by 1, 3;
    return a;
end$$;
