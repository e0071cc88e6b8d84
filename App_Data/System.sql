-- Schema and seed of the System maintenance module's database.
create table SYS_CONN (
    CONN_DSNNAME varchar(50) primary key,
    CONN_SERVER varchar(100),
    CONN_DATABASE varchar(100),
    CONN_UID varchar(50),
    CONN_PWD varchar(50),
    CONN_DSN varchar(100),
    CONN_PROVIDER varchar(100),
    CONN_FLAG varchar(10),
    CONN_UPDDATE varchar(20),
    CONN_UPDUSER varchar(20)
);
create table SYS_INI (
    INI_SYSTYPE varchar(20) primary key,
    INI_SYSNAME varchar(100),
    INI_TIMEOUT varchar(10),
    INI_USED varchar(1),
    INI_LINK varchar(200),
    INI_UPDDATE varchar(20),
    INI_UPDUSER varchar(20)
);
create table SYS_PGM (
    PGM_ID varchar(20) primary key,
    PGM_PARENT varchar(20),
    PGM_NAME varchar(100),
    PGM_URL varchar(200),
    PGM_INMENU varchar(1),
    PGM_ENABLED varchar(1),
    PGM_TESTING varchar(1),
    PGM_OPEN varchar(1),
    PGM_SITEMAPURL varchar(200),
    PGM_SITEMAPCLASS varchar(50),
    PGM_ORDER int,
    PGM_UPDDATE varchar(20),
    PGM_UPDUSER varchar(20)
);
create table SYS_GRP (
    GRP_SYSTYPE varchar(20),
    GRP_ID varchar(20),
    GRP_NAME varchar(100),
    GRP_TYPE varchar(10),
    GRP_BC varchar(10),
    GRP_SC varchar(10),
    GRP_ORDER int,
    GRP_UPDDATE varchar(20),
    GRP_UPDUSER varchar(20),
    primary key (GRP_SYSTYPE, GRP_ID)
);
create table SYS_PGMGRP (
    PG_SYSTYPE varchar(20),
    PG_PGMID varchar(20),
    PG_GRPID varchar(20),
    PG_UPDDATE varchar(20),
    PG_UPDUSER varchar(20),
    primary key (PG_SYSTYPE, PG_GRPID, PG_PGMID)
);
create table SYS_GRPUSER (
    GU_SYSTYPE varchar(20),
    GU_GRPID varchar(20),
    GU_USERID varchar(20),
    GU_UPDDATE varchar(20),
    GU_UPDUSER varchar(20),
    primary key (GU_SYSTYPE, GU_GRPID, GU_USERID)
);
create table SYS_USERBASE (
    UB_USERID varchar(20) primary key,
    UB_PWD varchar(100),
    UB_NAME varchar(50),
    UB_STARTDATE varchar(8),
    UB_ENDDATE varchar(8),
    UB_UPDDATE varchar(20),
    UB_UPDUSER varchar(20)
);
create table SYS_USERPROFILE (
    UPF_USERID varchar(20) primary key,
    UPF_DOCTORID varchar(20),
    UPF_TITLE varchar(20),
    UPF_PHOTO image,
    UPF_UPDDATE varchar(20),
    UPF_UPDUSER varchar(20)
);
create table SYS_WORD (
    WD_TYPE varchar(20),
    WD_CODE varchar(20),
    WD_NAME varchar(100),
    WD_VALUE varchar(200),
    WD_ORDER int,
    WD_DISPLAY varchar(1),
    WD_UPDDATE varchar(20),
    WD_UPDUSER varchar(20),
    primary key (WD_TYPE, WD_CODE)
);
create table BSC_WORD (
    WD_TYPE varchar(20),
    WD_CODE varchar(30),
    WD_NAME varchar(100),
    WD_VALUE varchar(100),
    WD_ORDER int,
    WD_DISPLAY varchar(1),
    WD_UPDDATE varchar(20),
    WD_UPDUSER varchar(20),
    primary key (WD_TYPE, WD_CODE)
);
create table BSC_DOCTOR (
    DR_HOSPITALID varchar(20),
    DR_ID varchar(20),
    DR_NAME varchar(50),
    DR_RANK varchar(20),
    DR_USERID varchar(20),
    DR_UPDDATE varchar(20),
    DR_UPDUSER varchar(20),
    primary key (DR_HOSPITALID, DR_ID)
);
create table Seek_Medical_Advice_Record (
    Hospital_ID varchar(20),
    Doctor_ID varchar(20)
);

insert into SYS_INI values ('HIS', 'Hospital information system', '20', 'y', '', '', 'admin');
insert into SYS_USERBASE values ('admin', '', 'Administrator', '', '', '', 'admin');
insert into SYS_USERPROFILE values ('admin', '', '', null, '', 'admin');
insert into SYS_GRP values ('HIS', 'root', 'Root', 'role', '', '', 1, '', 'admin');
insert into SYS_GRPUSER values ('HIS', 'root', 'admin', '', 'admin');
insert into SYS_CONN values ('HISDB', 'db01', 'HIS', 'his', 'his', 'HISDB', 'SQLOLEDB', '', '', 'admin');

insert into SYS_WORD values ('type', 'YesOrNo', 'Yes or no', '', 1, 'y', '', 'admin');
insert into SYS_WORD values ('YesOrNo', 'y', 'Yes', '', 1, 'y', '', 'admin');
insert into SYS_WORD values ('YesOrNo', 'n', 'No', '', 2, 'y', '', 'admin');

insert into SYS_PGM values ('01', '', 'System', '', 'y', 'y', '0', '', '', '', 1, '', 'admin');
insert into SYS_PGM values ('01-03', '01', 'System maintenance', '', 'y', 'y', '0', '', '', '', 3, '', 'admin');
insert into SYS_PGM values ('01-03-01', '01-03', 'Connection table', 'Modules/System_mnt/System_mnt_01.aspx', 'y', 'y', '0', '', '', '', 1, '', 'admin');
insert into SYS_PGM values ('01-03-02', '01-03', 'Module settings', 'Modules/System_mnt/System_mnt_02.aspx', 'y', 'y', '0', '', '', '', 2, '', 'admin');
insert into SYS_PGM values ('01-03-03', '01-03', 'Program tree', 'Modules/System_mnt/System_mnt_03.aspx', 'y', 'y', '0', '', '', '', 3, '', 'admin');
insert into SYS_PGM values ('01-03-04', '01-03', 'Groups', 'Modules/System_mnt/System_mnt_04.aspx', 'y', 'y', '0', '', '', '', 4, '', 'admin');
insert into SYS_PGM values ('01-03-05', '01-03', 'Users', 'Modules/System_mnt/System_mnt_05.aspx', 'y', 'y', '0', '', '', '', 5, '', 'admin');
insert into SYS_PGM values ('01-03-08', '01-03', 'Word table', 'Modules/System_mnt/System_mnt_08.aspx?prefix=sys', 'y', 'y', '0', '', '', '', 8, '', 'admin');
insert into SYS_PGM values ('01-03-13', '01-03', 'My profile', 'Modules/System_mnt/System_mnt_13.aspx', 'y', 'y', '1', '', '', '', 13, '', 'admin');
insert into SYS_PGM values ('02', '', 'Basic data', '', 'y', 'y', '0', '', '', '', 2, '', 'admin');
insert into SYS_PGM values ('02-03', '02', 'Basic maintenance', '', 'y', 'y', '0', '', '', '', 3, '', 'admin');
insert into SYS_PGM values ('02-03-01', '02-03', 'Basic word table', 'Modules/System_mnt/System_mnt_08.aspx?prefix=bsc', 'y', 'y', '0', '', '', '', 1, '', 'admin');

insert into SYS_WORD values ('type', 'GroupType', 'Group type', '', 2, 'y', '', 'admin');
insert into SYS_WORD values ('GroupType', 'role', 'Role', '', 1, 'y', '', 'admin');
insert into SYS_WORD values ('GroupType', 'group', 'Group', '', 2, 'y', '', 'admin');
insert into SYS_WORD values ('GroupType', 'team', 'Team', '', 3, 'y', '', 'admin');
insert into SYS_WORD values ('type', 'Competence', 'Competence', '', 3, 'y', '', 'admin');
insert into SYS_WORD values ('Competence', 'A', 'All', '', 1, 'y', '', 'admin');
insert into SYS_WORD values ('Competence', 'S', 'Self', '', 2, 'y', '', 'admin');

insert into SYS_GRP values ('HIS', 'doctor', 'Doctor', 'role', '', '', 2, '', 'admin');
insert into SYS_GRP values ('HIS', 'nurse', 'Nurse', 'role', '', '', 3, '', 'admin');
insert into SYS_GRP values ('HIS', 'ward1', 'Ward 1', 'group', 'A', 'S', 1, '', 'admin');
insert into SYS_GRP values ('HIS', 'teamA', 'Team A', 'team', '', '', 1, '', 'admin');
insert into SYS_PGMGRP values ('HIS', '01-03-04', 'root', '', 'admin');

insert into SYS_WORD values ('type', 'UserTitle', 'User title', '', 4, 'y', '', 'admin');
insert into SYS_WORD values ('UserTitle', 'chief', 'Chief', '', 1, 'y', '', 'admin');
insert into SYS_WORD values ('UserTitle', 'attending', 'Attending', '', 2, 'y', '', 'admin');
insert into SYS_WORD values ('UserTitle', 'resident', 'Resident', '', 3, 'y', '', 'admin');
insert into Seek_Medical_Advice_Record values ('HIS', 'D900');

insert into BSC_WORD values ('type', 'Gender', 'Gender', '', 1, 'y', '', 'admin');
insert into BSC_WORD values ('Gender', 'M', 'Male', 'male', 1, 'y', '', 'admin');
insert into BSC_WORD values ('Gender', 'F', 'Female', 'female', 2, 'y', '', 'admin');
