/*
 * Declares the sound cues and enemy kinds shared across game code.
 */
namespace TheLastFort {
public enum GameSound { UiClick, Swing, Impact, Death, Arrow, Build, Recruit, CampfireDamage, SkeletonDeath, UnitDeath }
public enum EnemyKind { Skeleton, Fast, Heavy, Siege }
}
