namespace Web.Services.Tfs.Entities
{
    /// <summary>
    /// Bit flags, so a reason may combine several values.
    /// </summary>
    public enum BuildReason
    {
        None                = 0,
        Manual              = 0x00000001,  // The build was started manually.
        IndividualCI        = 0x00000002,  // The build was started for an individual in the case of gated check-in.  This is used internally when there are queued CI builds.
        BatchedCI           = 0x00000004,  // The build was started for batched changes in the case of gated check-in.  This is used internally when there are queued CI builds.
        Schedule            = 0x00000008,  // The build was started by a schedule.
        UserCreated         = 0x00000020,  // The build was created by a user.
        ValidateShelveset   = 0x00000040,  // The build was started to validate a user's shelveset.  This is used internally when there are queued shelveset builds.
        CheckInShelveset    = 0x00000080,  // The build was started to validate and check-in a user's shelveset.  This is used internally when there are queued check-in shelveset builds.
        /// <summary>
        /// All is 0xEF: 0x01+0x02+0x04+0x08+0x20+0x40+0x80.
        /// </summary>
        All                 = Manual | IndividualCI | BatchedCI | Schedule | UserCreated | ValidateShelveset | CheckInShelveset,
        /// <summary>
        /// Triggered is All without ValidateShelveset, which gives 0xAF.
        /// </summary>
        Triggered           = Manual | IndividualCI | BatchedCI | Schedule | UserCreated | CheckInShelveset,
        ScheduleForced = 0x00000010
    }
}
