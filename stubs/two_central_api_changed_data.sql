-- @ThresholdSize @LastTransactionId
-- The transactions after @LastTransactionId with change rows not yet processed, lowest first, at most
-- @ThresholdSize of them, each with the bytes of its change values.
SELECT c.TransactionID AS ID, sum(coalesce(length(CAST(c.PriorValue AS BLOB)), 0) + coalesce(length(CAST(c.NewValue AS BLOB)), 0)) AS DataLength
FROM WMS_ChangeLog c
WHERE c.TransactionID > @LastTransactionId AND c.ID NOT IN (SELECT ChangeLogID FROM ONE_ProcessedIds)
GROUP BY c.TransactionID
ORDER BY c.TransactionID
LIMIT @ThresholdSize;
