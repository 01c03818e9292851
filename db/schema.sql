-- Tables and columns of the server's native database that the scheduler's SQL names.

CREATE TABLE BB_CONFIGURATION (
    BB_ALLOW_SEND_INVITE int
);

CREATE TABLE BB_SESSIONS (
    EXPIRY_REMIND int,
    MAIL_NOTIFY int,
    SESSION_CREATED_BY varchar(255),
    SESSION_EXPIRY timestamp,
    SESSION_ID varchar(255),
    SESSION_NAME varchar(255),
    SESSION_REMARKS varchar(4000)
);

CREATE TABLE BB_SESSIONS_USERS (
    EXT_USER int,
    MAILID varchar(255),
    SESSION_ID varchar(255),
    USER_NAME varchar(255)
);

CREATE TABLE BB_SESSION_OBJECTS (
    IDOC_ID int,
    SESSION_ID varchar(255)
);

CREATE TABLE BOM_HDR (
    BOM_ID int,
    PARENT_PART_ID int
);

CREATE TABLE CONFIG_DOC (
    REV_SERIES_ID int
);

CREATE TABLE CONFIG_EXTERNAL_MAIL (
    LOGIN_NAME varchar(255),
    OPERATION_ID int,
    SEND_MAIL_GENERAL int,
    SEND_MAIL_USER int
);

CREATE TABLE CONFIG_JVUE (
    JVIEW_CASHE_FOLDER varchar(255),
    MARKUP_PATH varchar(255),
    USER_PROFILE_FILE_PATH varchar(255)
);

CREATE TABLE CONFIG_LIVE_COMMENT_SESSION (
    VIEWER_TYPE_ID int
);

CREATE TABLE CONFIG_TRANSPORT (
    FILE_TRANSPORT int
);

CREATE TABLE CORR_NOTIFICATION (
    CORR_ID int,
    DAYS_AFTER_REPLY_DATE int,
    DAYS_BEFORE_REPLY_DATE int,
    MESSGE varchar(4000),
    ON_REPLY_DATE int,
    SUBJECT varchar(255)
);

CREATE TABLE CORR_NOTIFICATION_USERS (
    CC int,
    CORR_ID int,
    LOGIN_NAME varchar(255)
);

CREATE TABLE CR_CATEGORY_MSTR (
    CATEGORY_DESCR varchar(255),
    CATEGORY_ID int
);

CREATE TABLE CR_MST (
    CR_CATEGORY int,
    CR_ID int,
    CR_REF_NO varchar(255),
    ORDER_ID int
);

CREATE TABLE CUSTOMER_MSTR (
    CUSTOMER_CODE varchar(255),
    NAME varchar(255)
);

CREATE TABLE DCN_MST (
    APPROVED_BY varchar(255),
    APPROVED_ON timestamp,
    CANCELLED_BY varchar(255),
    CANCELLED_ON timestamp,
    DCN_ID int,
    DCN_REF_NO varchar(255),
    DOC_REV_NO int,
    IDOC_ID int,
    RAISED_BY varchar(255),
    RAISED_ON timestamp,
    SUBMITTED_BY varchar(255),
    SUBMITTED_ON timestamp
);

CREATE TABLE DCR_MST (
    APPROVED_BY varchar(255),
    APPROVED_ON timestamp,
    CANCELLED_BY varchar(255),
    CANCELLED_ON timestamp,
    DCR_ID int,
    DCR_REF_NO varchar(255),
    DOC_REV_NO int,
    IDOC_ID int,
    RAISED_BY varchar(255),
    RAISED_ON timestamp,
    REMARKS varchar(4000),
    REVISE_AS_BUILT varchar(255),
    SUBMITTED_BY varchar(255),
    SUBMITTED_ON timestamp
);

CREATE TABLE DOC_CORRESPONDENCE (
    CORR_ID int,
    EXPECTED_REPLY_RECEIPT_DATE timestamp,
    IDOC_ID int,
    MAIL_FROM varchar(255),
    MAIL_ID varchar(255),
    MAIL_RECEIPT_DATE timestamp,
    MAIL_SUBJECT varchar(255),
    REPLY_REQUIRED int,
    REPLY_STATUS int,
    IS_CONFIDENTIAL int
);

CREATE TABLE DOC_CORRESPONDENCE_DET (
    CORR_ID int,
    GROUP_CAPTION varchar(255),
    GROUP_CORR_ID int,
    OBJECT_ID int,
    OBJECT_TYPE int,
    PARENT_CORR_ID int,
    REPLIED_BY varchar(255)
);

CREATE TABLE DOC_INFO (
    ASSOCIATION_STATUS int,
    ATTACHMENT_COUNT int,
    CLIENT_COMMENTS_COUNT int,
    COMMENT_COUNT int,
    DOC_CATE_CODE varchar(255),
    DOC_COUNT int,
    DOC_DESCRIPTION varchar(4000),
    DOC_NO varchar(255),
    DOC_STATUS int,
    DOC_STATUS_01 int,
    DOC_STATUS_02 int,
    DOC_TYPE int,
    FILE_ID int,
    GENO_KEY int,
    IDOC_ID int,
    INT_REV_NO int,
    MARKUP_COUNT int,
    ORDER_ID int,
    REVISION_NO int,
    SEC_SETTING varchar(255),
    SPECTER_COUNT int,
    SQUADCHECK_COUNT int,
    SRV_ID int,
    STATUS int,
    USER_REV_NO_VALUE varchar(255),
    VERSION_NO int,
    ORIGINAL_F_NAME varchar(255)
);

CREATE TABLE DOC_INFO_ASSO (
    ASSOCIATION_STATUS int,
    ASSOCIATION_TYPE int,
    ASSOC_PURPOSE varchar(255),
    ASSO_SHEET_NO int,
    ASSO_VER_NO int,
    CREATED_BY varchar(255),
    CREATED_ON timestamp,
    DESCRIPTION varchar(4000),
    DOC_ID_ASSO int,
    FILE_ID int,
    IDOC_ID int,
    LAST_EDITED_BY varchar(255),
    LAST_EDITED_ON timestamp,
    LINK_OBJECT_ID int,
    LINK_OBJECT_REV_NO int,
    LINK_OBJECT_TYPE varchar(50),
    LINK_OBJECT_VER_NO int,
    ORIGINAL_F_NAME varchar(255),
    REMARKS varchar(4000),
    REVISION_NO int,
    ROUTING_ID int,
    ROUTING_SUB_ID int,
    RUN_ID int,
    STATUS int
);

CREATE TABLE DOC_INFO_FILE (
    EXT_FILE_ID int,
    FILE_ID int,
    IDOC_ID int,
    REVISION_NO int,
    ORIGINAL_F_NAME varchar(255)
);

CREATE TABLE DOC_INFO_REV (
    FILE_ID int,
    IDOC_ID int,
    REVISION_NO int,
    ORIGINAL_F_NAME varchar(255),
    DOC_NO varchar(255),
    DOC_DESCRIPTION varchar(4000)
);

CREATE TABLE DOC_ORG_MSTR (
    CODE varchar(255),
    ID int
);

CREATE TABLE DP_LEVEL_DOC (
    ADD_AS_RELEASED int,
    AUTO_FETCH_MAILS int,
    CAN_CHANGE_NUM_LOGIC int,
    CORR_SOURCE int,
    DOC_ENCRYPTION int,
    DOC_NUM_TMPL_ID int,
    DOC_ORIGIN_CODE int,
    FETCH_MAIL_AS_WORK_IN_PROGRESS int,
    GENO_KEY int,
    IN_MAIL_ID varchar(255),
    REVISION_SERIES_ID int,
    PROJ_MANDATORY varchar(10),
    DELETE_MAILS int,
    GENO_CORRES int,
    OUT_MAIL_ID varchar(255),
    PASSWORD varchar(255)
);

CREATE TABLE FILE_INDEX (
    COUT_BY varchar(255),
    COUT_ON timestamp,
    FILE_ID int,
    IS_CHECKEDOUT int,
    IS_ENCRYPTED int,
    LOGIN_NAME varchar(255),
    PDF_CREATION_STATUS int,
    SERVER_ID int,
    SOURCE_LOCATION varchar(255),
    TN_FILE_PATH varchar(255),
    TN_STATUS int,
    VAULT_PATH varchar(255),
    VAULT_TYPE int
);

CREATE TABLE FILE_REPLICA (
    FILE_ID int,
    HIT_COUNT int,
    LAST_ACCESSED timestamp,
    PROCESSED_ON timestamp,
    REMARKS varchar(4000),
    SERVER_ID int,
    STATUS int,
    VAULT_PATH varchar(255),
    YYYY int
);

CREATE TABLE FILE_REPLICATION_LOG (
    FILE_ID int,
    PROCESSED_ON timestamp,
    STATUS int
);

CREATE TABLE FILE_REPLICA_DEL_REQUEST (
    FILE_ID int,
    SERVER_ID int,
    VAULT_PATH varchar(255)
);

CREATE TABLE GENEALOGY (
    GENEALOGY_STRING varchar(255),
    GENO_KEY int,
    LEVEL_CODE varchar(255)
);

CREATE TABLE GENO_FETCH_MAIL (
    GENO_KEY int,
    LOGIN_NAME varchar(255),
    MAIL_FETCH_ON timestamp
);

CREATE TABLE LIVE_COMMENT_SESSION (
    CREATED_BY int,
    EXPIRY_DATE timestamp,
    EXPIRY_MAIL_SEND_DATE timestamp,
    MAIL_NOTIFY int,
    REMARKS varchar(4000),
    REMINDER_DAYS int,
    SESSION_ID int,
    SESSION_NAME varchar(255)
);

CREATE TABLE LIVE_COMMENT_SESSION_FILES (
    RELATED_IDOC_ID int,
    SESSION_ID int
);

CREATE TABLE LIVE_COMMENT_SESSION_RESOURCES (
    SESSION_ID int,
    USER_ID int
);

CREATE TABLE MAIL_BOX (
    DATE_SENT timestamp,
    MAIL_FROM varchar(255),
    MAIL_ID int,
    MESSAGE varchar(4000),
    OBJECT_ID int,
    OBJECT_TYPE int,
    OPERATION_ID int,
    PRIORITY int,
    SUBJECT varchar(255)
);

CREATE TABLE MAIL_RECIPIENTS (
    DELETED_BY varchar(255),
    EXT_MAIL_PENDING int,
    FOLDER_ID int,
    MAIL_ID int,
    MAIL_MODE int,
    MAIL_STATUS int,
    MAIL_TO varchar(255)
);

CREATE TABLE MOM_AI_ACTIONEE (
    ACTIONEE varchar(255),
    ITEM_ID int,
    MOM_ID int
);

CREATE TABLE MOM_DETAILS (
    COMP_DATE timestamp,
    ITEM_DESCRIPTION varchar(4000),
    ITEM_ID int,
    MOM_ID int
);

CREATE TABLE MOM_ESCAL (
    ALERT_COUNT int,
    ALERT_INTERVAL int,
    ITEM_ID int,
    LOGIN_NAME varchar(255),
    MOM_ID int,
    NO_OF_ALERTS int,
    STATUS int
);

CREATE TABLE MOM_MASTER (
    ADDL_DETAILS varchar(255),
    APPROVED_ON timestamp,
    BOARD_CODE varchar(255),
    CONCLUSION varchar(255),
    CREATED_BY varchar(255),
    CREATED_ON timestamp,
    MOM_ID int,
    MOM_REF_NO varchar(255),
    MOM_REL_ON timestamp,
    OBJECT_TYPE int,
    REMARKS varchar(4000)
);

CREATE TABLE NGEN_BLOCK_MASTER (
    BLOCK_CODE varchar(255),
    BLOCK_DESC varchar(255),
    BLOCK_ID int,
    BLOCK_TYPE varchar(50),
    DATA_TYPE int,
    DATE_FORMAT varchar(50),
    DEFAULT_VALUE varchar(255),
    LENGTH int,
    QUERY varchar(4000)
);

CREATE TABLE NGEN_TEMPLATE_DETAILS (
    BLOCK_ID int,
    DEPENDENT_QUERY varchar(4000),
    DISPLAY_ORDER int,
    END_NO int,
    IS_INDEPENDENT int,
    MAPPING_FIELD varchar(255),
    NEXT_NO int,
    POSITION int,
    SEPERATOR varchar(255),
    START_NO int,
    TEMPLATE_ID int
);

CREATE TABLE OBJECT_FIELD_MSTR (
    CORR_BASIC varchar(255),
    CORR_SOURCE int,
    CUSTOMIZE_OBJECT int,
    DATA_TYPE int,
    DOC_BASIC varchar(255),
    FIELD_DESCRIPTION varchar(4000),
    FIELD_DESCRIPTION_CHN varchar(4000),
    FIELD_DESCRIPTION_SP varchar(4000),
    FIELD_NAME varchar(255),
    GROUP_ID int,
    IS_CORRESPONDENCE int,
    IS_LOV int,
    IS_MANDATORY int,
    ORDER_BY varchar(255)
);

CREATE TABLE OBJECT_GENO_FIELDS (
    CONFIDENTIAL int,
    CUSTOMIZE_OBJECT int,
    DEFAULT_VALUE varchar(255),
    DEFAULT_VALUE_INTERNAL int,
    DEFAULT_VALUE_INTERNAL_ID varchar(255),
    DISPLAY int,
    FIELD_NAME varchar(255),
    GENO_KEY int,
    GROUP_ID int,
    IS_CORRESPONDENCE int,
    IS_CUSTOM int,
    IS_MANDATORY int,
    IS_MODIFIED int,
    IS_SELECTED_VIEW int,
    SL_NO int,
    VIEW_ID int
);

CREATE TABLE OBJECT_GENO_GROUP (
    GROUP_DESCRIPTION varchar(4000),
    GROUP_DESCRIPTION_CHN varchar(4000),
    GROUP_DESCRIPTION_SP varchar(4000),
    GROUP_ID int
);

CREATE TABLE OBJECT_MAIL_FOLDER (
    FOLDER_NAME varchar(255),
    OBJECT_TYPE int,
    OBJECT_ID int
);

CREATE TABLE ORDER_AREA (
    AREA_DESCRIPTION varchar(4000),
    ORD_AREA_ID int
);

CREATE TABLE ORDER_MASTER (
    AGING_DAYS int,
    AUTO_FETCH_MAILS int,
    CALENDAR_ID int,
    CUSTOMER varchar(255),
    DELETE_MAILS int,
    END_DATE timestamp,
    FETCH_CORRES_AS_DRAFT int,
    LINK_REPLY int,
    MAIL_GENO_KEY int,
    MAIL_ID varchar(255),
    MAIL_PASSWORD varchar(255),
    MAN_HOUR_RATE numeric(10,2),
    ORDER_DESCRIPTION varchar(4000),
    ORDER_ID int,
    ORDER_NAME varchar(255),
    ORDER_NO varchar(255),
    ORDER_SHORT_DESCRIPTION varchar(4000),
    ORDER_STATUS int,
    PM_DESIGNATION varchar(255),
    PROJECT_MANAGER varchar(255),
    REMARKS varchar(4000),
    REV_SERIES_ID int,
    START_DATE timestamp,
    STATUS int
);

CREATE TABLE ORDER_RESOURCES (
    CALENDAR_ID int,
    LOGIN_NAME varchar(255),
    MAIL_FETCH_ON timestamp,
    ORDER_ID int
);

CREATE TABLE ORDER_SYSTEM (
    ORD_SYS_ID int,
    SYSTEM_CODE varchar(255)
);

CREATE TABLE ORDER_TYPE (
    ICOUNT int,
    ORDER_ID int
);

CREATE TABLE PART_GROUP_MSTR (
    GROUP_CODE varchar(255),
    GROUP_DESC varchar(255)
);

CREATE TABLE PART_MASTER (
    PART_DESC varchar(255),
    PART_ID int,
    PART_NO varchar(255)
);

CREATE TABLE PDF_CONVERSION_REQUEST (
    PUBLISH_SERV_ID int,
    STATUS int
);

CREATE TABLE PROJECT_MAIL_DETAILS (
    CORR_ID int,
    EMAIL_ID varchar(255),
    ID int,
    ORDER_ID int,
    UNIQUE_ID varchar(255),
    UNIQUE_MAIL_ID varchar(255)
);

CREATE TABLE PUBLISH_MST (
    IS_DELETED int,
    PUBLISH_SERVER_URL varchar(255),
    PUBLISH_SERV_ID int
);

CREATE TABLE REV_SERIES_HDR_MST (
    DESCR varchar(255),
    REV_SERIES_ID int
);

CREATE TABLE SEC_DOC_UG (
    DOC_CATE_CODE varchar(255),
    USER_GROUP_ID int
);

CREATE TABLE SEC_DOC_UN (
    CATE_CODE varchar(255),
    LOGIN_NAME varchar(255)
);

CREATE TABLE SEC_GENEALOGY_USER (
    CAN_VIEW_WORK_IN_PROGRESS int,
    GENO_KEY int,
    LOGIN_NAME varchar(255)
);

CREATE TABLE SEC_GENEALOGY_USER_GRP (
    CAN_VIEW_WORK_IN_PROGRESS int,
    GENO_KEY int,
    USER_GROUP_ID int
);

CREATE TABLE SERVER_MST (
    ALLOW_REPLICATION int,
    DISABLED int,
    EXT_SERVER_URL varchar(255),
    PARENT_SERVER_ID int,
    SERVER_DESC varchar(255),
    SERVER_ID int,
    SERVER_TYPE int,
    SERVER_URL varchar(255),
    SERVER_VAULT_PATH varchar(255),
    WRENCH_DRIVE_LETTER varchar(255),
    WRENCH_DRIVE_SHARED_PATH varchar(255)
);

CREATE TABLE SERVER_OBJECT_DIRTY_STATUS (
    DOC_DIRTY int,
    SERVER_ID int
);

CREATE TABLE SYS_CONFIG (
    CALENDAR_ID int,
    CORR_NUM_TEMPLATE varchar(255),
    DB_TYPE varchar(50),
    EMAIL_PASSWORD varchar(255),
    FILE_CHUNK_SIZE int,
    IS_SMTP_AUTH_ENABLED int,
    MAIL_FETCH_PORT int,
    MAIL_FETCH_SERVER_NAME varchar(255),
    NATIVE_SERVER_ID int,
    SMTP_PORT int,
    SMTP_SENDER_ID varchar(255),
    SMTP_SERVER_NAME varchar(255),
    SSL_MODE int
);

CREATE TABLE SYS_COUNTERS (
    NEXT_DOC_ID int,
    NEXT_FILE_ID int,
    NEXT_MAIL_ID int,
    NEXT_PROJECT_MAIL_DETAILS_ID int
);

CREATE TABLE TEMPLATE_HEADER (
    MESSAGE varchar(4000),
    SUBJECT varchar(255),
    TEMPLATE_ID int
);

CREATE TABLE USERS_IN_GROUP (
    GROUP_CODE int,
    LOGIN_NAME varchar(255)
);

CREATE TABLE USER_AUTHENTICATION_DETAILS (
    DOMAIN_MACID varchar(255),
    LOGIN_NAME varchar(255),
    WINDOWS_USER_NAME varchar(255)
);

CREATE TABLE USER_GROUP_MSTR (
    CALENDAR_ID int,
    GROUP_CODE int
);

CREATE TABLE USER_MSTR (
    AUTO_MAIL_DEL_DAYS int,
    CALENDAR_ID int,
    DISPLN_CODE varchar(255),
    EXT_MAIL_ID varchar(255),
    FILE_UPLOAD_MODE int,
    INITIAL varchar(255),
    LOGIN_ID int,
    LOGIN_NAME varchar(255),
    SECURITY int,
    USERDISABLED int,
    USER_ID int,
    USER_NAME varchar(255)
);

CREATE TABLE WBS_DETAILS (
    ACT_FINISH_DATE timestamp,
    ACT_START_DATE timestamp,
    AREACODE_ID int,
    AUTO_SCHEDULED_BY varchar(255),
    AUTO_SCH_OPTION int,
    CLIENT_DOC_NO varchar(255),
    DOC_NO varchar(255),
    FORECAST_FINISH_DATE timestamp,
    FORECAST_START_DATE timestamp,
    GENO_KEY int,
    NO_OF_DAYS int,
    STATUS int,
    SYSTEM_ID int,
    TASK_ID int,
    TASK_NAME varchar(255),
    WBS_ID int
);

CREATE TABLE WBS_HEADER (
    AUTO_SCHEDULED_BY varchar(255),
    AUTO_SCH_OPTION int,
    NO_OF_DAYS int,
    ORDER_ID int,
    WBS_ID int,
    WBS_NAME varchar(255),
    WBS_REF_NO varchar(255)
);

CREATE TABLE WBS_NOTIFICATION (
    DAYS_AFTER_FINISH int,
    DAYS_AFTER_FINISH_STATUS int,
    DAYS_AFTER_START int,
    DAYS_AFTER_START_STATUS int,
    DAYS_BEFORE_FINISH int,
    DAYS_BEFORE_FINISH_STATUS int,
    DAYS_BEFORE_START int,
    DAYS_BEFORE_START_STATUS int,
    ESCALATION int,
    ESCALATION_CC_USER varchar(255),
    ESC_CC varchar(255),
    LOGIN_NAME varchar(255),
    ONCOMPLETION int,
    ONCOMPLETION_STATUS int,
    ONDELAY int,
    ONDELAY_STATUS int,
    ONSTART int,
    ONSTART_STATUS int,
    TASK_ID int
);

CREATE TABLE WBS_NOTIFICATION_CONTENTS (
    MAIL_EVENT int,
    MAIL_MESSAGE varchar(4000),
    MAIL_SUBJECT varchar(255),
    WBS_ID int
);

CREATE TABLE WBS_TASK_RULES (
    ACT_FINISH_DATE timestamp,
    FORECAST_FINISH_DATE timestamp,
    PLAN_FINISH_DATE timestamp,
    RULE_ID int,
    STAGE_NAME varchar(255),
    TASK_ID int
);

CREATE TABLE WF_MAIL_CONFIG (
    DESTINATION_STAGE_ID int,
    MAIL_OPERATION_ID int,
    MAIL_TEMPLATE_ID int,
    NOTIFICATION_DUE_HOURS numeric(10,2),
    OBJECT_TYPE int,
    WF_MAIL_CONFIG_ID int,
    WF_TEAM_ID int
);

CREATE TABLE WF_MAIL_ESCAL_USERS (
    LOGIN_NAME varchar(255),
    MAIL_TYPE int,
    PLAN_ID int,
    ROUTING_ID int,
    ROUTING_SUB_ID int,
    RUN_ID int,
    STATUS int
);

CREATE TABLE WF_MAIL_NOTIFICATION_RESOURCE (
    NOTIFICATION_RESOURCE_ID int,
    RESOURCE_TYPE int,
    WF_MAIL_CONFIG_ID int
);

CREATE TABLE WF_RUN (
    OBJECT_ID int,
    OBJECT_TYPE varchar(50),
    RUN_ID int,
    STATUS int,
    WF_TEAM_ID int
);

CREATE TABLE WF_RUN_ROUTING_HISTORY (
    ALERT_DATE timestamp,
    ALERT_STATUS int,
    AUTO_CLOSE_ATTEMPT int,
    FROM_ROUT_SUB_ID int,
    GUIDED_UNGUIDED int,
    LOGIN_NAME varchar(255),
    MAIL_DATE timestamp,
    PLAN_DATE timestamp,
    ROUTE_SUB_TYPE int,
    ROUTING_ID int,
    ROUTING_SUB_ID int,
    RUN_ID int,
    SENT_BY varchar(255),
    SENT_DATE timestamp,
    SENT_TO varchar(255),
    SENT_TO_STAGE_ID int,
    STATUS int,
    TASK_ID int
);

CREATE TABLE WF_RUN_STAGE_RES_LIST (
    LOGIN_NAME varchar(255),
    RUN_ID int,
    STAGE_ID int
);

CREATE TABLE WF_RUN_STAGE_STATUS (
    ROUTING_ID int,
    RUN_ID int,
    STAGE_ID int,
    STATUS int
);

CREATE TABLE WF_TEAM_STAGE_DET (
    AUTO_ROUTE int,
    ESCALATION int,
    ESCALATION_CC_USER varchar(255),
    ESC_CC varchar(255),
    ESC_MAIL_MODE int,
    IS_COND int,
    STAGE_ID int,
    STAGE_NAME varchar(255),
    STAGE_TYPE int,
    TIME_ALLOT numeric(10,2),
    WF_TEAM_ID int
);

CREATE TABLE WRENCH_DRIVE_AFFECTIVITY (
    LOGIN_ID int,
    OBJECT_ID int,
    OBJECT_TYPE int,
    OPERATION_ID int,
    ORDER_ID int,
    WS_ID int
);

CREATE TABLE WRENCH_DRIVE_AFFECTIVITY_STATUS (
    SERVER_ID int,
    STATUS int,
    WS_ID int
);

CREATE TABLE WRENCH_DRIVE_PATH_LOG (
    FOLDER_PATH varchar(255),
    GENO_KEY int,
    ORDER_ID int,
    SERVER_ID int,
    WS_ID int
);

CREATE TABLE WRENCH_DRIVE_PATH_STATIC (
    FOLDER_PATH varchar(255),
    GENO_KEY int,
    ORDER_ID int,
    SECURITY int,
    SERVER_ID int,
    STATIC_PATH varchar(255)
);

-- The server's one row of counters and of system settings.
INSERT INTO SYS_COUNTERS (NEXT_DOC_ID, NEXT_FILE_ID, NEXT_MAIL_ID, NEXT_PROJECT_MAIL_DETAILS_ID) VALUES (1, 1, 1, 1);
INSERT INTO SYS_CONFIG (NATIVE_SERVER_ID, DB_TYPE, IS_SMTP_AUTH_ENABLED, SSL_MODE) VALUES (1, 'SQL_SERVER', 0, 0);
