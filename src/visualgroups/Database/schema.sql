-- The VisualGroups database tables that VGglobal uses, in plain T-SQL (SQLite runs it as it is too).
create table svg_ta_globalsettings (
    settingname nvarchar(100) not null primary key,
    settingvalue nvarchar(4000) null,
    settingbinvalue varbinary(8000) null
);

create table svg_ta_users (
    userid int not null primary key,
    swyxuserid int null
);
