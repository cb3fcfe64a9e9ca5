/*
 * Grades a touchdown from its vertical speed and bank angle and returns a quality from 0.10 to
 * 1.00. It also picks a matching sound file name and a Russian description through out parameters.
 * Six speed bands set the base quality, and a bank penalty then scales that base down.
 */
using System;

namespace MSFS2024_VIP;

public static class LandingEvaluator
{
    public static double Evaluate(
        double verticalSpeedFtMin,
        double bankAngleDegrees,
        out string soundFile,
        out string description)
    {
        // Bands use strict less-than, so exactly 80 ft/min falls in the 0.85 band. Any value below
        // 80, including a negative one, gets the softest grade.
        double baseQuality;

        // Оценка мягкости посадки
        if (verticalSpeedFtMin < 80)
        {
            baseQuality = 1.00;
            description = "Очень мягкая посадка";
            soundFile = "boarding1.ogg";
        }
        else if (verticalSpeedFtMin < 150)
        {
            baseQuality = 0.85;
            description = "Мягкая посадка";
            soundFile = "boarding2.ogg";
        }
        else if (verticalSpeedFtMin < 250)
        {
            baseQuality = 0.70;
            description = "Средняя посадка";
            soundFile = "boarding3.ogg";
        }
        else if (verticalSpeedFtMin < 350)
        {
            baseQuality = 0.55;
            description = "Жёсткая посадка";
            soundFile = "boarding4.ogg";
        }
        else if (verticalSpeedFtMin < 450)
        {
            baseQuality = 0.35;
            description = "Аварийно жёсткая посадка";
            soundFile = "boarding5.ogg";
        }
        else
        {
            baseQuality = 0.10;
            description = "Посадка с превышением эксплуатационных ограничений";
            soundFile = "boarding6.ogg";
        }

        // Штраф за крен при приземлении
        double bankPenalty = 0.0;
        // The sign of the bank is dropped, so left and right rolls are penalised alike. Exactly 5°
        // still carries no penalty because the tests are strictly greater-than.
        double absBank = Math.Abs(bankAngleDegrees);

        if (absBank > 15)
            bankPenalty = 0.60;
        else if (absBank > 10)
            bankPenalty = 0.40;
        else if (absBank > 5)
            bankPenalty = 0.20;

        // For example, 200 ft/min with a bank of -12° gives base 0.70 and penalty 0.40, so the
        // final quality is 0.70 × 0.60 = 0.42.
        double finalQuality = baseQuality * (1.0 - bankPenalty);

        // The suffix is added only when a penalty applies. It shows the bank to one decimal place
        // and the penalty as a whole percentage, such as 40%.
        if (bankPenalty > 0)
            description += $" (с креном {absBank:F1}°, штраф {bankPenalty:P0})";

        return finalQuality;
    }
}
