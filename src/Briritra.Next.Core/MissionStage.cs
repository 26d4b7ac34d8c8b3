/*
 * Lists the stages of a session in order, from opening to ending.
 */
namespace Briritra.Next.Core;

public enum MissionStage
{
    OpeningVideo,
    MissionIntroVideo,
    MissionVideo,
    DiscussionTime,
    ScoreBoard,
    MissionEndingVideo,
    EndingVideo
}
