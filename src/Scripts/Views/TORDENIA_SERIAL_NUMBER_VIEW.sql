SELECT "OITM"."ItemCode", "OITM"."CodeBars" FROM "OITM" WHERE "OITM"."ManSerNum" = 'Y'
