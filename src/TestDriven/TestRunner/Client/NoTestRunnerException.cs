/*
 * Exception type deriving from ApplicationException that adds no members, only the empty, message
 * and message-plus-inner-exception constructors passing through to the base.
 */
using System;

namespace TestDriven.TestRunner.Client
{
    public class NoTestRunnerException : ApplicationException
    {
        public NoTestRunnerException()
        {
        }

        public NoTestRunnerException( string message ) : base( message )
        {
        }

        public NoTestRunnerException( string message , Exception e ) : base( message , e )
        {
        }
    }
}
