-- The service's database (Database\SAEAUTSMSServiceDB.mdb of the setup): the tables and columns that
-- the service and the setup read and write. The build creates the database file from this script.
-- Timestamps are text, yyyy-MM-dd HH:mm:ss. Like Jet, e-mail addresses compare without regard to case.
CREATE TABLE UserAccountsTbl (
    ID INTEGER PRIMARY KEY,
    usName TEXT,
    usSurname TEXT,
    usEmail TEXT COLLATE NOCASE
);
INSERT INTO UserAccountsTbl (ID, usName, usSurname, usEmail) VALUES (1, 'Administrator', '', '');

CREATE TABLE RecipientList (
    ID INTEGER PRIMARY KEY,
    usName TEXT,
    usSurname TEXT,
    usPhoneNumber TEXT,
    usEmail TEXT,
    usDeliveryMethod TEXT DEFAULT '1',
    usDescription TEXT
);

CREATE TABLE RecipientGroupRelations (
    ID INTEGER PRIMARY KEY,
    groupID INTEGER NOT NULL,
    recipientID INTEGER NOT NULL
);

CREATE TABLE GroupSMSList (
    ID INTEGER PRIMARY KEY,
    egTimestamp TEXT,
    egSMSText TEXT,
    recGroupID INTEGER,
    smsSent INTEGER NOT NULL DEFAULT 0,
    userID INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE GroupSMSStates (
    ID INTEGER PRIMARY KEY,
    recordID INTEGER,
    usPhoneNumber TEXT,
    smsState INTEGER,
    smsTimestamp TEXT,
    smsMsgRef TEXT,
    smsDeliveryMethod INTEGER,
    smsDeliveryTimestamp TEXT,
    smsDeliveryStatus TEXT
);

CREATE TABLE SimpleSMSList (
    ID INTEGER PRIMARY KEY,
    usSenderPhone TEXT,
    usSMSText TEXT,
    usComputerName TEXT,
    usTimeStamp TEXT,
    usRecipientEmail TEXT,
    usDeliveryMethod INTEGER NOT NULL DEFAULT 1,
    smsSent INTEGER NOT NULL DEFAULT 0,
    userID INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE SimpleSMSStates (
    ID INTEGER PRIMARY KEY,
    recordID INTEGER,
    usComputerName TEXT,
    smsState INTEGER,
    smsTimestamp TEXT,
    smsMsgRef TEXT,
    smsDeliveryMethod INTEGER,
    smsDeliveryTimestamp TEXT,
    smsDeliveryStatus TEXT
);

CREATE TABLE ReceivedSMSList (
    ID INTEGER PRIMARY KEY,
    recSenderPhoneNumber TEXT,
    recSendTimeStamp TEXT,
    recSMSText TEXT,
    smsDeliveryMethod INTEGER
);
