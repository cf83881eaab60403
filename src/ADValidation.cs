namespace Tulpep.EvneRix
{
    /// <summary>
    /// Result of Actions.IsADInformationValid.
    /// </summary>
    enum ADValidation
    {
        OK = 0,
        NOT_REGISTERED = 1,
        DOMAIN_NOT_FOUND = 2
    }
}
