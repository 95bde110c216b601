-- The part of SQL Server's own master catalog that the project reads: master..spt_values, whose rows of type 'P'
-- give the numbers 0 to 2047 (the D9App sales trend report makes its list of days and months from them).
CREATE TABLE [spt_values] (
    [number] INT NOT NULL,
    [type] NCHAR(3) NOT NULL
)
GO
DECLARE @n INT = 0
WHILE @n < 2048
BEGIN
    INSERT INTO [spt_values] ([number], [type]) VALUES (@n, 'P')
    SET @n = @n + 1
END
GO
