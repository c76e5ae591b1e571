/*
 * Holds the current connect step and its J2534 error, each with description text.
 */
namespace MUTWrapper
{
    public class MUTStatus
    {
        public Step Step;
        public J2534.J2534Err Error;
        public string StepDescription;
        public string ErrorDescription;
    }
}
