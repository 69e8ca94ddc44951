-- SQLite schema of the tables that ApplicationDbContext maps, with the table and column names of
-- Migrations/. The site applies it at start when App_Data/quanovex.db is missing.
CREATE TABLE AspNetUsers (
    Id nvarchar(128) NOT NULL PRIMARY KEY,
    UserName nvarchar(256) NOT NULL UNIQUE,
    Email nvarchar(256),
    EmailConfirmed bit NOT NULL DEFAULT 0,
    PasswordHash nvarchar,
    PhoneNumber nvarchar,
    PhoneNumberConfirmed bit NOT NULL DEFAULT 0,
    LockoutEnabled bit NOT NULL DEFAULT 0,
    Nome nvarchar,
    Cognome nvarchar,
    CodiceFiscale nvarchar,
    RagioneSociale nvarchar,
    PartitaIVA nvarchar,
    SDI nvarchar,
    "Città" nvarchar,
    Indirizzo nvarchar,
    CAP nvarchar,
    Provincia nvarchar,
    Azienda bit NOT NULL DEFAULT 0,
    IsAttivo bit NOT NULL DEFAULT 0,
    PercentualeReferral decimal(18, 2)
);

CREATE TABLE AspNetRoles (
    Id nvarchar(128) NOT NULL PRIMARY KEY,
    Name nvarchar(256) NOT NULL UNIQUE
);

CREATE TABLE AspNetUserRoles (
    UserId nvarchar(128) NOT NULL REFERENCES AspNetUsers (Id) ON DELETE CASCADE,
    RoleId nvarchar(128) NOT NULL REFERENCES AspNetRoles (Id) ON DELETE CASCADE,
    PRIMARY KEY (UserId, RoleId)
);

CREATE TABLE Prodottoes (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    Nome nvarchar NOT NULL,
    Descrizione nvarchar NOT NULL,
    Prezzo decimal(18, 2),
    Immagine nvarchar,
    Immagine1 nvarchar,
    Immagine2 nvarchar,
    Immagine3 nvarchar,
    Categoria int NOT NULL,
    Promo bit NOT NULL,
    Attivo bit NOT NULL,
    NumeroConsegneAbbonamento int
);

CREATE TABLE Ordines (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    Quantita int NOT NULL,
    Totale decimal(18, 2) NOT NULL,
    DataOrdine datetime NOT NULL,
    Pagato bit NOT NULL,
    DaPartner bit NOT NULL,
    ReferralCode nvarchar,
    Gestito bit NOT NULL,
    ApplicationUserId nvarchar(128) REFERENCES AspNetUsers (Id),
    PagamentoRateale bit NOT NULL,
    TotaleRate int NOT NULL,
    RataCorrente int NOT NULL,
    CompletamentePagato bit NOT NULL,
    StripeSubscriptionId nvarchar
);
CREATE INDEX IX_Ordines_ApplicationUserId ON Ordines (ApplicationUserId);

CREATE TABLE Dettaglios (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    ProdottoId uniqueidentifier NOT NULL REFERENCES Prodottoes (Id),
    OrdineId uniqueidentifier NOT NULL REFERENCES Ordines (Id) ON DELETE CASCADE,
    Quantita int NOT NULL,
    Prezzo decimal(18, 2) NOT NULL,
    Colore int,
    AbbonamentoId uniqueidentifier,
    Abbonamento bit NOT NULL,
    Messaggio nvarchar,
    NotaFiori nvarchar,
    NotaConsegna nvarchar,
    Indirizzo nvarchar,
    NomeDestinatario nvarchar,
    CognomeDestinatario nvarchar,
    Giorno nvarchar,
    DataNascita datetime,
    DataMorte datetime
);
CREATE INDEX IX_Dettaglios_OrdineId ON Dettaglios (OrdineId);

CREATE TABLE DateAbbonamentoes (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    Data datetime NOT NULL,
    DettaglioId uniqueidentifier NOT NULL REFERENCES Dettaglios (Id) ON DELETE CASCADE
);

CREATE TABLE ArticoloBlogs (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    Immagine nvarchar,
    Testo nvarchar,
    DataCreazione datetime NOT NULL,
    Titolo nvarchar,
    TipologiaArticolo int NOT NULL
);

CREATE TABLE Newsletters (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    DataIscrizione datetime NOT NULL,
    Email nvarchar NOT NULL
);

CREATE TABLE Referrals (
    ReferralId uniqueidentifier NOT NULL PRIMARY KEY,
    ReferralCode nvarchar,
    IsAttivo bit NOT NULL,
    ApplicationUserId nvarchar,
    ApplicationUser_Id nvarchar(128) REFERENCES AspNetUsers (Id)
);
CREATE INDEX IX_Referrals_ApplicationUser_Id ON Referrals (ApplicationUser_Id);

INSERT INTO AspNetRoles (Id, Name) VALUES
    ('a0e3f0b1-4c2d-4e5f-8a60-1b7c9d5e2a01', 'Admin'),
    ('b1f4a1c2-5d3e-4f60-9a71-2c8d0e6f3b02', 'User'),
    ('c2a5b2d3-6e4f-4071-8b82-3d9e1f704c03', 'AgencyPartner');

-- The admin of the README (admin@quanovex.example); its password hash is PBKDF2 as in stubs/Identity.
INSERT INTO AspNetUsers (Id, UserName, Email, EmailConfirmed, PasswordHash, Nome, Cognome, IsAttivo) VALUES
    ('d3b7c4e5-7f50-4182-9c93-4e0f2a815d04', 'admin@quanovex.example', 'admin@quanovex.example', 1,
     'Te2jEUaWETmnHFz91vxqJgqEeEjYJq6DmmKHG+3lk+s8PDvREAeEIRcCSOEixtU0', 'Admin', 'QuanoVex', 1);
INSERT INTO AspNetUserRoles (UserId, RoleId) VALUES
    ('d3b7c4e5-7f50-4182-9c93-4e0f2a815d04', 'a0e3f0b1-4c2d-4e5f-8a60-1b7c9d5e2a01');
