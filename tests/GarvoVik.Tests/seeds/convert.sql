CREATE DATABASE [Loja] COLLATE Latin1_General_CS_AS
GO
USE [Loja]
GO
CREATE TABLE [Clientes] ([Id] int IDENTITY(1,1) NOT NULL, [Codigo] varchar(10) NOT NULL, [Nome] nvarchar(60) NOT NULL,
    [Email] varchar(80) NULL, [Cidade] varchar(40) NULL, [Notas] ntext NULL)
ALTER TABLE [Clientes] ADD CONSTRAINT [PK_Clientes] PRIMARY KEY CLUSTERED ([Codigo], [Id] DESC)
ALTER TABLE [Clientes] ADD CONSTRAINT [UQ_Clientes_Nome] UNIQUE NONCLUSTERED ([Nome])
CREATE UNIQUE NONCLUSTERED INDEX [IX_Clientes_Email] ON [Clientes] ([Email])
CREATE NONCLUSTERED INDEX [IX_Clientes_Cidade] ON [Clientes] ([Cidade] DESC)
CREATE STATISTICS [ST_Clientes_Cidade_Nome] ON [Clientes] ([Cidade], [Nome])
INSERT INTO [Clientes] ([Codigo], [Nome], [Email], [Cidade], [Notas]) VALUES
    ('C1', N'Ana', 'ana@x.pt', 'Lisboa', N'vip'), ('C2', N'Rui', NULL, 'lisboa', NULL), ('c3', N'Inês', 'ines@x.pt', 'Porto', NULL)
GO
CREATE DATABASE [Armazem] COLLATE Latin1_General_CS_AS
GO
USE [Armazem]
GO
CREATE TABLE [Linhas Guia] ([Numero] int NOT NULL, [Artigo] varchar(20) NOT NULL)
CREATE NONCLUSTERED INDEX [IX_Linhas_Artigo] ON [Linhas Guia] ([Artigo])
CREATE TABLE [Zonas] ([Nome] varchar(20) NULL)
GO
