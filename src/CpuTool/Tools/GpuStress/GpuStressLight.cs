/*
 * Builds the directional lights used at each stress level: GpuStressLightProfile.Create dispatches
 * on the level to one of four builders, and each builder returns a new array of GpuStressLight
 * with unit-length directions and RGBA colors. Low has two fixed lights, Medium four, High four
 * and Extreme five, and the red and orange tones get stronger at higher levels. High and Extreme
 * also take the time value and scale the RGB of their Dynamic lights by a sine pulse. Those colors
 * therefore match only the time passed to the call that built them.
 */
using System;
using System.Numerics;

namespace CpuTool.Tools.GpuStress;

  /// <summary>
  /// Plain data for one light. Create fills Direction, Color and Dynamic, and a light built without
  /// a Dynamic setting keeps the default false.
  /// </summary>
  public class GpuStressLight
  {
      /// <summary>
      /// Направление света.
      /// </summary>
      public Vector3 Direction { get; set; }

      /// <summary>
      /// Цвет света.
      /// </summary>
      public Vector4 Color { get; set; }

      /// <summary>
      /// Dynamic = true означает, что цвет будет менятся во времени.
      /// </summary>
      public bool Dynamic { get; set; }

      /// <summary>
      /// Скорость пульсации.
      /// </summary>
      public float PulseSpeed { get; set; }

      /// <summary>
      /// Амплитуда пульсации.
      /// </summary>
      public float PulseStrength { get; set; }
  }

  public static class GpuStressLightProfile
  {
      /// <summary>
      /// Time is passed on only to High and Extreme, so Low and Medium return the same values for
      /// any time. Every call allocates a fresh array, so a caller can change the lights it gets
      /// without affecting later calls.
      /// </summary>
      public static GpuStressLight[] Create(
          GpuStressLevel level,
          float time)
      {
          switch (level)
          {
              case GpuStressLevel.Low:
                  return CreateLow();

              case GpuStressLevel.Medium:
                  return CreateMedium();

              case GpuStressLevel.High:
                  return CreateHigh(time);

              case GpuStressLevel.Extreme:
                  return CreateExtreme(time);

              // Any other level value, including a number cast to the enum that matches no member,
              // falls back to the Medium set instead of throwing.
              default:
                  return CreateMedium();
          }
      }

      /// <summary>
      /// Two static lights: a white one, and the same red as in the higher levels but dimmer at
      /// 0.45 red.
      /// </summary>
      private static GpuStressLight[] CreateLow()
      {
          return new[]
          {
              new GpuStressLight
              {
                  // Normalize scales the vector to length 1. For example, (-0.4, -0.7, -1.0) has
                  // length sqrt(1.65) ≈ 1.285 and becomes about (-0.31, -0.54, -0.78), so only the
                  // ratio of the raw numbers matters.
                  Direction = Vector3.Normalize(new Vector3(-0.4f, -0.7f, -1.0f)),
                  Color = new Vector4(1.0f, 1.0f, 1.0f, 1.0f),
                  Dynamic = false
              },

              new GpuStressLight
              {
                  Direction = Vector3.Normalize(new Vector3(0.5f, -0.3f, -1.0f)),
                  Color = new Vector4(0.45f, 0.05f, 0.05f, 1.0f),
                  Dynamic = false
              }
          };
      }

      private static GpuStressLight[] CreateMedium()
      {
          return new[]
          {
              // Белый северо-запад
              new GpuStressLight
              {
                  // The first two lights repeat Low with a brighter red, and a third orange light
                  // is added. The fourth raw vector (0, 0.01, -0.25) normalizes to about (0, 0.04,
                  // -1.0), so it points almost straight along -Z.
                  Direction = Vector3.Normalize(new Vector3(-0.4f, -0.7f, -1.0f)),
                  Color = new Vector4(1.0f, 1.0f, 1.0f, 1.0f),
                  Dynamic = false
              },

              // Красный северо-восток
              new GpuStressLight
              {
                  Direction = Vector3.Normalize(new Vector3(0.5f, -0.3f, -1.0f)),
                  Color = new Vector4(0.55f, 0.05f, 0.05f, 1.0f),
                  Dynamic = false
              },

              //Оранжевый юго-запад
              new GpuStressLight
              {
                  Direction = Vector3.Normalize(new Vector3(-0.8f, 0.2f, -1.0f)),
                  Color = new Vector4(1.0f, 0.35f, 0.05f, 1.0f),
                  Dynamic = false
              },

              new GpuStressLight
              {
                  Direction = Vector3.Normalize(new Vector3(0.0f, 0.01f, -0.25f)),
                  Color = new Vector4(1.0f, 1.0f, 1.0f, 1.0f),
              }
          };
      }

      /// <summary>
      /// Three static lights like Medium with stronger red and orange, plus a blue light driven by
      /// pulseSlow. pulseSlow = 0.65 + 0.35·sin(4t) swings between 0.30 and 1.00, with a period of
      /// 2π/4 ≈ 1.57 time units.
      /// </summary>
      private static GpuStressLight[] CreateHigh(float time)
      {
          // Пульсация 0.65..1.0
          float pulseSlow = 0.65f + (float)Math.Sin(time * 4.0f) * 0.35f;

          // At t = 0, pulseSlow is 0.65. At its low point the fourth light's color becomes (0.045,
          // 0.135, 0.30), while alpha stays 1 at every time.
          return new[]
          {
              new GpuStressLight
              {
                  Direction = Vector3.Normalize(new Vector3(-0.4f, -0.7f, -1.0f)),
                  Color = new Vector4(1.0f, 1.0f, 1.0f, 1.0f),
                  Dynamic = false
              },

              new GpuStressLight
              {
                  Direction = Vector3.Normalize(new Vector3(0.5f, -0.3f, -1.0f)),
                  Color = new Vector4(0.65f, 0.04f, 0.04f, 1.0f),
                  Dynamic = false
              },

              new GpuStressLight
              {
                  Direction = Vector3.Normalize(new Vector3(-0.8f, 0.2f, -1.0f)),
                  Color = new Vector4(1.0f, 0.45f, 0.05f, 1.0f),
                  Dynamic = false
              },

              new GpuStressLight
              {
                  Direction = Vector3.Normalize(new Vector3(0.0f, 0.8f, -1.0f)),
                  Color = new Vector4(
                      0.15f * pulseSlow,
                      0.45f * pulseSlow,
                      1.0f * pulseSlow,
                      1.0f),

                  Dynamic = true
              }
          };
      }

      /// <summary>
      /// Three static lights, with the blue that pulses in High now fixed, plus two Dynamic lights
      /// on separate pulses. pulseSlow = 0.55 + 0.45·sin(6t) spans 0.10 to 1.00, so at its low
      /// point the violet light drops to (0.08, 0.02, 0.10).
      /// </summary>
      private static GpuStressLight[] CreateExtreme(float time)
      {
          // Пульсация
          float pulseSlow = 0.55f + (float)Math.Sin(time * 6.0f) * 0.45f;
          // pulseFast uses frequency 9 and a 1.7 rad phase offset, which keeps it out of step with
          // pulseSlow. At t = 0, sin(1.7) ≈ 0.99 gives pulseFast about 1.00 while pulseSlow is
          // 0.55, so the yellow light is near full strength while the violet one is midway.
          float pulseFast = 0.55f + (float)Math.Sin(time * 9.0f + 1.7f) * 0.45f;

          return new[]
          {
              new GpuStressLight
              {
                  Direction = Vector3.Normalize(new Vector3(-0.4f, -0.7f, -1.0f)),
                  Color = new Vector4(1.0f, 1.0f, 1.0f, 1.0f),
                  Dynamic = false
              },

              new GpuStressLight
              {
                  Direction = Vector3.Normalize(new Vector3(0.5f, -0.3f, -1.0f)),
                  Color = new Vector4(0.7f, 0.05f, 0.05f, 1.0f),
                  Dynamic = false
              },

              new GpuStressLight
              {
                  Direction = Vector3.Normalize(new Vector3(0.0f, 0.8f, -1.0f)),
                  Color = new Vector4(0.15f, 0.45f, 1.0f, 1.0f),
                  Dynamic = false
              },

              new GpuStressLight
              {
                  Direction = Vector3.Normalize(new Vector3(-0.9f, 0.5f, -1.0f)),
                  Color = new Vector4(
                      0.8f * pulseSlow,
                      0.2f * pulseSlow,
                      1.0f * pulseSlow,
                      1.0f),

                  Dynamic = true
              },

              new GpuStressLight
              {
                  Direction = Vector3.Normalize(new Vector3(0.9f, 0.1f, -1.0f)),
                  Color = new Vector4(
                      1.0f * pulseFast,
                      0.9f * pulseFast,
                      0.2f * pulseFast,
                      1.0f),

                  Dynamic = true
              }
          };
      }
  }
