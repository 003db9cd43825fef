using System;

namespace Office365Exceptions;

/// <summary>The calendar service refused a request.</summary>
public class Office365ExceptionBase(string message) : Exception(message)
{
}

/// <summary>The mailbox is not licensed for the calendar service.</summary>
public class EWSNotLicensedException(string message) : Office365ExceptionBase(message)
{
}
