-- Demo seed for the SQL Server stand-in (sqlserver_standin.py --seed demo.sql).
-- Three user databases whose collations differ from the stand-in's default server collation
-- (Latin1_General_CI_AI). Stock holds two article codes that differ only by case: converting it
-- to a case-insensitive collation stops on duplicate keys.
CREATE DATABASE [Vendas] COLLATE Latin1_General_CS_AS
GO
USE [Vendas]
GO
CREATE TABLE [Clientes] ([Id] int IDENTITY(1,1) NOT NULL, [Codigo] varchar(10) NOT NULL,
    [Nome] nvarchar(60) NOT NULL, [Email] varchar(80) NULL, [Cidade] varchar(40) NULL)
ALTER TABLE [Clientes] ADD CONSTRAINT [PK_Clientes] PRIMARY KEY CLUSTERED ([Id])
ALTER TABLE [Clientes] ADD CONSTRAINT [UQ_Clientes_Codigo] UNIQUE NONCLUSTERED ([Codigo])
CREATE UNIQUE NONCLUSTERED INDEX [IX_Clientes_Email] ON [Clientes] ([Email])
CREATE NONCLUSTERED INDEX [IX_Clientes_Nome] ON [Clientes] ([Nome], [Cidade] DESC)
CREATE STATISTICS [ST_Clientes_Cidade] ON [Clientes] ([Cidade])
INSERT INTO [Clientes] ([Codigo], [Nome], [Email], [Cidade]) VALUES
    ('C001', N'Ana Sousa', 'ana@exemplo.pt', 'Lisboa'),
    ('C002', N'João Martins', 'joao@exemplo.pt', 'Porto'),
    ('C003', N'Inês Rocha', NULL, 'Braga')
CREATE TABLE [Produtos] ([Referencia] char(8) NOT NULL, [Descricao] varchar(100) NULL, [Preco] numeric(10,2) NOT NULL)
ALTER TABLE [Produtos] ADD CONSTRAINT [PK_Produtos] PRIMARY KEY CLUSTERED ([Referencia])
INSERT INTO [Produtos] ([Referencia], [Descricao], [Preco]) VALUES ('P-100', 'Caneta', 1.50), ('P-200', 'Caderno', 3.20)
GO
CREATE DATABASE [Stock] COLLATE SQL_Latin1_General_CP1_CS_AS
GO
USE [Stock]
GO
CREATE TABLE [Artigos] ([Id] int IDENTITY(1,1) NOT NULL, [Codigo] varchar(20) NOT NULL, [Nome] varchar(60) NOT NULL)
ALTER TABLE [Artigos] ADD CONSTRAINT [PK_Artigos] PRIMARY KEY CLUSTERED ([Id])
ALTER TABLE [Artigos] ADD CONSTRAINT [UQ_Artigos_Codigo] UNIQUE NONCLUSTERED ([Codigo])
INSERT INTO [Artigos] ([Codigo], [Nome]) VALUES ('ABC-1', 'Parafuso'), ('abc-1', 'Parafuso pequeno'), ('XYZ-9', 'Porca')
GO
CREATE DATABASE [Pessoal] COLLATE Latin1_General_BIN
GO
USE [Pessoal]
GO
CREATE TABLE [Funcionarios] ([Numero] int NOT NULL, [Nif] char(9) NOT NULL, [Nome] nvarchar(80) NOT NULL)
ALTER TABLE [Funcionarios] ADD CONSTRAINT [PK_Funcionarios] PRIMARY KEY CLUSTERED ([Numero])
CREATE UNIQUE NONCLUSTERED INDEX [IX_Funcionarios_Nif] ON [Funcionarios] ([Nif])
INSERT INTO [Funcionarios] ([Numero], [Nif], [Nome]) VALUES (1, '123456789', N'Rui Lopes'), (2, '987654321', N'Marta Dias')
GO
