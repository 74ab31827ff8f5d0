CREATE DATABASE [Dup] COLLATE Latin1_General_CS_AS
GO
USE [Dup]
GO
CREATE TABLE [Artigos] ([Codigo] varchar(20) NOT NULL, [Nome] varchar(60) NOT NULL)
ALTER TABLE [Artigos] ADD CONSTRAINT [UQ_Artigos_Codigo] UNIQUE NONCLUSTERED ([Codigo])
INSERT INTO [Artigos] ([Codigo], [Nome]) VALUES ('ABC-1', 'Parafuso'), ('abc-1', 'Parafuso pequeno')
CREATE TABLE [Cidades] ([Nome] nvarchar(40) NOT NULL)
CREATE UNIQUE NONCLUSTERED INDEX [IX_Cidades_Nome] ON [Cidades] ([Nome])
INSERT INTO [Cidades] ([Nome]) VALUES (N'Évora'), (N'Evora')
GO
CREATE TABLE [Paises] ([Codigo] varchar(3) NOT NULL)
ALTER TABLE [Paises] ADD CONSTRAINT [PK_Paises] PRIMARY KEY CLUSTERED ([Codigo])
INSERT INTO [Paises] ([Codigo]) VALUES ('PT'), ('pt')
GO
