-- EasySchool: the tables and procedures that EasySchoolMailService reads and calls.

CREATE TABLE N_EMAIL_ADDRESSES (
    ID int identity(1,1) primary key,
    Email nvarchar(255) not null,
    PassWord nvarchar(255) null,
    SmtpServer nvarchar(255) not null,
    SmtpPort int not null default 25,
    DisplayName nvarchar(255) null,
    EnableSSL bit not null default 0
);
GO
CREATE TABLE N_SENDER_EMAILS (
    ID int identity(1,1) primary key,
    Email nvarchar(255) not null,
    EmailAddressID int null references N_EMAIL_ADDRESSES (ID)
);
GO
CREATE TABLE N_STAFF (
    ID int identity(1,1) primary key,
    Email nvarchar(255) not null,
    EmailAddressID int null references N_EMAIL_ADDRESSES (ID)
);
GO
-- SenderEmailID points at N_SENDER_EMAILS when senderIsStaff is 0, at N_STAFF when it is 1.
CREATE TABLE M_MESSAGES (
    ID int identity(1,1) primary key,
    Subject nvarchar(255) not null,
    Body nvarchar(max) null,
    SenderEmailID int not null,
    senderIsStaff bit not null default 0,
    SentAttachments nvarchar(max) null,
    Sent bit not null default 0
);
GO
-- MessageAddresses: the To address, then '^' and the '|'-separated Cc addresses.
CREATE TABLE M_MESSAGES_SENT (
    ID int identity(1,1) primary key,
    MessageID int not null references M_MESSAGES (ID),
    MessageAddresses nvarchar(max) null,
    Sent bit not null default 0
);
GO
CREATE TABLE N_NEWSLETTER_TEMPLATES (
    ID int identity(1,1) primary key,
    Header nvarchar(max) null,
    Footer nvarchar(max) null
);
GO
CREATE TABLE M_NEWSLETTERS (
    ID int identity(1,1) primary key,
    Subject nvarchar(255) not null,
    Body nvarchar(max) null,
    TemplateID int null references N_NEWSLETTER_TEMPLATES (ID),
    SentAttachments nvarchar(max) null,
    Sent bit not null default 0
);
GO
CREATE TABLE M_NEWSLETTER_SENT (
    ID int identity(1,1) primary key,
    NewsletterID int not null references M_NEWSLETTERS (ID),
    EmailAddress nvarchar(255) null,
    Sent bit not null default 0
);
GO
CREATE PROCEDURE M_MESSAGES_SENT_UPDATE @ID int
AS
UPDATE M_MESSAGES_SENT SET Sent = 1 WHERE ID = @ID;
GO
CREATE PROCEDURE M_MESSAGE_UPDATE @messageID int
AS
UPDATE M_MESSAGES SET Sent = 1 WHERE ID = @messageID;
GO
CREATE PROCEDURE M_NEWSLETTER_SENT_UPDATE @ID int
AS
UPDATE M_NEWSLETTER_SENT SET Sent = 1 WHERE ID = @ID;
GO
CREATE PROCEDURE M_NEWSLETTER_UPDATE @newsletterID int
AS
UPDATE M_NEWSLETTERS SET Sent = 1 WHERE ID = @newsletterID;
GO
