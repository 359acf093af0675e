/*
 * Checks three helpers: reading LIMS words as booleans (" Yes " with its spaces and "T" are true;
 * "n", empty and other words are false), turning database nulls into null, and setting a property
 * by its camelCase name.
 */
using CysaFen;
using CysaFen.SyncSide;
using System;
using Xunit;

public class ExtensionsTests
{
    [Theory]
    [InlineData(" Yes ", true)]
    [InlineData("T", true)]
    [InlineData("n", false)]
    [InlineData("", false)]
    [InlineData("maybe", false)]
    public void LimsBooleansAreReadFromTheirWords(string value, bool expected)
    {
        Assert.Equal(expected, value.ConvertSLToBool());
    }

    [Fact]
    public void DatabaseNullsBecomeNullAndValuesStay()
    {
        Assert.Null(DBNull.Value.DbNullToNull());
        Assert.Null(((object)null).DbNullToNull());
        Assert.Equal("A", "A".DbNullToNull());
    }

    [Fact]
    public void APropertyIsSetByItsCamelCaseName()
    {
        var patient = new PatientInfo();
        patient.SetProperty("firstName", "Maria");
        Assert.Equal("Maria", patient.FirstName);
    }
}
