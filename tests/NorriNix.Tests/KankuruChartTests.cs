/*
 * Tests two chart-side models. ConfigSpecInstance.hasConf reports whether an instance has any
 * specific setting; ObjetCompare derives its comment text and status image from its title,
 * exception, warning and difference flags.
 */
using KankuruChart;
using Xunit;

namespace NorriNix.Tests
{
    public class KankuruChartTests
    {
        /// <summary>
        /// -1 marks a setting as unset, so every listed setting starts out unset.
        /// </summary>
        private static ConfigSpecInstance Unset()
        {
            return new ConfigSpecInstance
            {
                errorFromJourSpec = -1, errorFromHeureSpec = -1, errorFromMinuteSpec = -1, errorFromSecondeSpec = -1,
                errorIsInformationalMessageSpec = -1, SessionDurationSpec = -1, PLESeuilSpec = -1, CPUSeuilSpec = -1,
                DiskSeuilSpec = -1, DiskSeuilPerSpec = -1, FileSeuilPerSpec = -1, SSRSFromDaysSpec = -1,
                SSRSFromHeureSpec = -1, SSRSFromMinuteSpec = -1, BackupFromJourSpec = -1, BackupFromHeureSpec = -1,
                BackupFromMinuteSpec = -1, BackupIsSystemDBSpec = -1,
                errorIsDatabaseMailSpec = -1, errorWithReplicationSpec = -1, PleSmartThresholdSpec = -1
            };
        }

        [Fact]
        public void HasConf_IsFalseOnlyWhenEveryTestedSettingIsUnset()
        {
            var c = Unset();
            Assert.False(c.hasConf());

            // settings that hasConf does not test leave it false
            c.errorWithReplicationSpec = 1; c.errorIsDatabaseMailSpec = 1; c.PleSmartThresholdSpec = 1;
            Assert.False(c.hasConf());

            c = Unset();
            // One tested setting that differs from -1 is enough to make hasConf true.
            c.CPUSeuilSpec = 80;
            Assert.True(c.hasConf());
        }

        [Fact]
        public void MessageCommentaire_FollowsTitleWarningAndDifference()
        {
            var o = new ObjetCompare { MessageErreur = "err", MessageAvertissement = "warn" };
            // With no difference flagged there is no comment, even when both messages are set.
            Assert.Equal("", o.MessageCommentaire);

            o.HasDifference = true;
            Assert.Equal("err", o.MessageCommentaire);

            // A warning on a difference shows the warning text instead of the error text.
            o.HasAvertissement = true;
            Assert.Equal("warn", o.MessageCommentaire);

            // A title row shows the error message again, even with the warning flag set.
            o.IsTitre = true;
            Assert.Equal("err", o.MessageCommentaire);
        }

        [Fact]
        public void ImageStatus_ExceptionOutranksDifference()
        {
            var o = new ObjetCompare();
            // The image with no flag set is ok.png; a difference gives ko2.png, an exception gives
            // ko.png even with a difference, and a title row gives no image.
            Assert.Equal("/NorriNix;component/Resources/ok.png", o.ImageStatus);

            o.HasDifference = true;
            Assert.Equal("/NorriNix;component/Resources/ko2.png", o.ImageStatus);

            o.HasException = true;
            Assert.Equal("/NorriNix;component/Resources/ko.png", o.ImageStatus);

            o.IsTitre = true;
            Assert.Equal("", o.ImageStatus);
        }
    }
}
