/*
 * Positions in a request's PatientData that the submission list reads.
 */
namespace ImageManagement
{
    public enum PatientFile
    {
        Name = 1
    }
}
